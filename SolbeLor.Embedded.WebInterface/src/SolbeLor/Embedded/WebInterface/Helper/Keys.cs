namespace SolbeLor.Embedded.WebInterface.Helper;

/// <summary>
/// Key names of keyboard events (KeyboardEventArgs.Key).
/// </summary>
public static class Keys
{
    public const string Enter = "Enter";
}
