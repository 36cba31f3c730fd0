/*
 * Linux user names kept as static readonly strings; SettingsContainer makes Root the owner of the
 * settings file and its backup copy.
 */
namespace SolbeLor.Embedded.Helper.Enumerations;

public static class LinuxUser
{
	public static readonly string Nobody     = "nobody";
	public static readonly string Root       = "root";
	public static readonly string Management = "mgnt";
	public static readonly string Config     = "config";
	public static readonly string Web        = "web";
	public static readonly string Service    = "service";
	public static readonly string Scpi       = "scpi";
}
