/*
 * Holds the Interval that timed services read through IOptions<TimerOptions>.
 */
namespace SolbeLor.Embedded.ProcessWatcher.Options;

public class TimerOptions
{
    public TimeSpan Interval { get; set; }
}
