namespace SolbeLor.BaseMidLayer.Measurement;

/// <summary>
/// Raised when an operation that runs in the background has not completed yet; the suites mark it
/// handled instead of stopping.
/// </summary>
public class BackgroundOperationNotCompleteException : Exception
{
    public BackgroundOperationNotCompleteException(string message) : base(message)
    {
    }
}
