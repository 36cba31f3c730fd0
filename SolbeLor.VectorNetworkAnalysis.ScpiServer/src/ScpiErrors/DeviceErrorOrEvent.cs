using System.Text;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Enumerations;
using SolbeLor.VectorNetworkAnalysis.ScpiServer.Properties;

namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.ScpiErrors;

/// <summary>
/// This class is used as an abstract class definining the derived error classes and their properties that forms the error string message
/// </summary>
public abstract class DeviceErrorOrEvent
{
    /// <summary>
    /// Empty or null means the message ends right after the description, without a semicolon.
    /// </summary>
    private readonly string deviceDependentInfo;

    /// <summary>
    /// Type of the error
    /// </summary>
    public abstract ErrorOrEvents ErrorType { get; }
    
    /// <summary>
    /// Error number of the error
    /// </summary>
    public abstract int ErrorNumber { get; }
    
    /// <summary>
    /// Description of the error
    /// </summary>
    public abstract string Description { get; }

    /// <summary>
    /// Constructor for the error class with the device dependent info
    /// </summary>
    /// <param name="deviceDependentInfo">device dependant info for the error</param>
    protected DeviceErrorOrEvent(string deviceDependentInfo = "")
    {
        this.deviceDependentInfo = deviceDependentInfo;
    }

    /// <summary>
    /// Returns the message reported when no error is present
    /// </summary>
    /// <returns>the error message</returns>
    public static string MessageNoError()
    {
        return ErrorMessages.NoError;
    }

    /// <summary>
    /// This public method is used to form and return the error string message
    /// </summary>
    /// <returns>error string message</returns>
    public string Message()
    {
        StringBuilder b = new StringBuilder();
        // The number is written first, then a comma and the quoted title, e.g. -113,"title" or
        // -113,"title;info".
        b.Append(ErrorNumber).Append(",\"").Append(Description);
        // Null and empty are treated alike, so subclasses defaulting to null produce no trailing
        // detail.
        if (!string.IsNullOrEmpty(deviceDependentInfo))
            b.Append(';').Append(deviceDependentInfo).Append('"');
        else
            b.Append('"');
        return b.ToString();
    }
}
