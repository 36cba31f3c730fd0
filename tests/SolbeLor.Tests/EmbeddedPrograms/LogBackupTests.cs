/*
 * Runs the logBackup program as a second process on the board root and drives it through two
 * global system events. Raising the trigger makes it zip the files under var/log into
 * usr/share/logBackup, and it raises the done event after each backup. The test checks the first
 * zip's entries and one entry's content. It then checks that two more backups leave only the
 * newest two, and that SIGTERM makes one last backup before the program exits.
 */
using System.Collections.Concurrent;
using Ionic.Zip;
using Mono.Unix.Native;
using SolbeLor.BaseCommon;
using SolbeLor.Tests.EmbeddedHelper;
using SolbeLor.Tests.Tools;
using SolbeLor.Tools.Common.Events;
using Xunit;

namespace SolbeLor.Tests.EmbeddedPrograms;

public class LogBackupTests
{
    [Fact]
    public void TriggerEventBacksUpTheLogFilesAndOnlyTheNewestTwoBackupsStay()
    {
        var logFolder = Path.Combine(BoardFolders.Root, "var/log");
        var backupFolder = Path.Combine(BoardFolders.Root, "usr/share/logBackup");
        Directory.CreateDirectory(Path.Combine(logFolder, "device"));
        File.WriteAllText(Path.Combine(logFolder, "system.log"), "system started");
        File.WriteAllText(Path.Combine(logFolder, "device", "device.log"), "device ready");
        File.WriteAllText(Path.Combine(logFolder, "device", "system.log"), "device system");
        // Turns each raised done event into an item, so TryTake waits with a timeout for one
        // backup.
        using var done = new BlockingCollection<int>();
        using var doneEvent = new GlobalSystemEvent(CommonBodeDefinitions.LogFilesBackupDoneEventId);
        doneEvent.Raised += (_, _) => done.Add(0);
        using var trigger = new GlobalSystemEvent(CommonBodeDefinitions.LogFilesBackupTriggerEventId);

        using var logBackup = SecondProcess.StartAssembly("logBackup.dll");
        try
        {
            // A trigger raised before the program listens is lost: it listens right after it has made its
            // backup folder.
            for (var wait = 0; !Directory.Exists(backupFolder) && wait < 300; wait++)
                Thread.Sleep(100);
            // Extra time between making the folder and listening.
            Thread.Sleep(1000);
            trigger.Raise();
            // The first backup gets 30 s, the later ones 10 s.
            Assert.True(done.TryTake(out _, 30000));

            var first = Assert.Single(Directory.GetFiles(backupFolder));
            using (var zip = ZipFile.Read(first))
            {
                Assert.Contains("system.log", zip.EntryFileNames);
                Assert.Contains("device.log", zip.EntryFileNames);
                // Entries keep their subfolder, so the two system.log files do not collide.
                Assert.Contains("device/system.log", zip.EntryFileNames);
                using var entry = new StreamReader(zip["device.log"].OpenReader());
                Assert.Equal("device ready", entry.ReadToEnd());
            }

            // Backup names have whole seconds.
            for (var i = 0; i < 2; i++)
            {
                Thread.Sleep(1100);
                trigger.Raise();
                Assert.True(done.TryTake(out _, 10000));
            }

            var kept = Directory.GetFiles(backupFolder);
            Assert.Equal(2, kept.Length);
            // The oldest backup is the one removed.
            Assert.DoesNotContain(first, kept);

            // Stopping the program makes one more backup.
            Thread.Sleep(1100);
            // SIGTERM lets the program make its last backup; Process.Kill would give no such
            // chance.
            Syscall.kill(logBackup.Id, Signum.SIGTERM);
            Assert.True(done.TryTake(out _, 10000));
            Assert.True(logBackup.WaitForExit(10000));
            var last = Directory.GetFiles(backupFolder);
            Assert.Equal(2, last.Length);
            // The last backup replaces one of the two kept, so the count stays 2.
            Assert.Single(last.Except(kept));
        }
        finally
        {
            if (!logBackup.HasExited)
                logBackup.Kill();
        }
    }
}
