using System.Diagnostics;
using System.Runtime.CompilerServices;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Tools.Common.Helper;

namespace SolbeLor.Tests.Tools;

/// <summary>
/// The entry of the test assembly when a test runs it as a second process (dotnet exec):
/// "raise ID" raises <see cref="Value"/> on ID and ends;
/// "hold ID NAME" listens on ID, takes the lock NAME, writes "ready" and waits until its input ends.
/// </summary>
public static class SecondProcess
{
    public static readonly ValueChangedEventArgs<DateTime> Value =
        new(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), new DateTime(2023, 1, 2, 3, 4, 5, DateTimeKind.Local));

    /// <summary>
    /// Runs before any test: the system-wide events and locks of the tests, and of the processes
    /// they start (which inherit the variable), live in a temp directory of this test run instead of
    /// /run, so that test runs side by side do not receive each other's events.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestRunDirectory()
    {
        if (Environment.GetEnvironmentVariable("SOLBELOR_RUN_DIRECTORY") == null)
            Environment.SetEnvironmentVariable("SOLBELOR_RUN_DIRECTORY", Directory.CreateTempSubdirectory("solbelor-tests-").FullName);
    }

    public static int Main(string[] args)
    {
        if (args[0] == "raise")
        {
            new GlobalSystemEvent<ValueChangedEventArgs<DateTime>>(args[1]).Raise(Value);
            return 0;
        }

        new GlobalSystemEvent<string>(args[1]).Raised += (_, _) => { };
        if (!SingleGlobalInstance.TryCreate(out _, args[2]))
            return 1;
        Console.WriteLine("ready");
        Console.ReadLine();
        return 0;
    }

    /// <summary>
    /// Runs this assembly in a new process with the given arguments.
    /// </summary>
    public static Process Start(params string[] args) => StartAssembly(typeof(SecondProcess).Assembly.Location, args);

    /// <summary>
    /// Runs an assembly with a Main (this one, or a program the tests reference, such as
    /// "logBackup.dll" of this output folder) in a new process with the given arguments.
    /// </summary>
    public static Process StartAssembly(string path, params string[] args)
    {
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        startInfo.ArgumentList.Add("exec");
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, path));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        return Process.Start(startInfo)!;
    }
}
