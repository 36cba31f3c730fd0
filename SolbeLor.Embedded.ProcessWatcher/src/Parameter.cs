/*
 * Command-line options parsed by Main: whether to wait for the startup event, and that wait's
 * limit in milliseconds (default 40000).
 */
using CommandLine;

namespace SolbeLor.Embedded.ProcessWatcher;

public class Parameter
{
    [Option('w', "waitForEvent", Required = false, HelpText = "Wait for Startup Event")]
    public bool WaitForEvent { get; set; }

    [Option('t', "waitTime", Default = 40000, Required = false, HelpText = "Wait Time for Startup Event (in ms)")]
    public int WaitTime { get; set; }
}
