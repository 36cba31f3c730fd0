namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Body of POST api/dab: a signed settings file and a signed user data file, as the GET requests
/// of api/dab return them (base64 in JSON).
/// </summary>
public class DabData
{
    public byte[]? SettingsData { get; set; }

    public byte[]? UserData { get; set; }
}
