using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SolbeLor.Tools.Common.Helper;

/// <summary>
/// A named lock held system-wide: at most one instance of a name exists at a time, in all
/// processes and users together. It is released by <see cref="Dispose"/> or when the holding
/// process ends.
/// </summary>
/// <remarks>
/// The lock is an exclusive flock on the file locks/&lt;name&gt;.lock of the shared
/// <see cref="RuntimeDirectory"/>. The kernel drops it with the last file descriptor, so a process
/// that dies cannot leave the name locked. The file itself stays; deleting it would let a new file
/// be locked while another process still holds the old one.
/// </remarks>
public sealed class SingleGlobalInstance : IDisposable
{
    private const int RetryInterval = 50;

    private readonly FileStream lockFile;

    private SingleGlobalInstance(FileStream lockFile)
    {
        this.lockFile = lockFile;
    }

    /// <summary>
    /// Takes the lock of the given name.
    /// </summary>
    /// <param name="instance">The instance holding the lock, null when the lock was not taken.</param>
    /// <param name="name">The name of the lock.</param>
    /// <param name="timeout">How long to wait for another holder to release the lock, in ms; 0 tries once.</param>
    /// <returns>True when the lock is taken.</returns>
    public static bool TryCreate(out SingleGlobalInstance instance, string name, int timeout = 0)
    {
        var path = Path.Combine(RuntimeDirectory.Create("locks"), Uri.EscapeDataString(name) + ".lock");
        var stopwatch = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                // On Unix FileShare.None takes flock(LOCK_EX | LOCK_NB) and fails while any other
                // open file description holds it, in this process too. Read access is enough for
                // flock and works on a file another user created.
                instance = new SingleGlobalInstance(new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None));
                return true;
            }
            catch (IOException) when (stopwatch.ElapsedMilliseconds < timeout)
            {
                Thread.Sleep(RetryInterval);
            }
            catch (IOException)
            {
                instance = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Releases the lock.
    /// </summary>
    public void Dispose()
    {
        lockFile.Dispose();
    }
}
