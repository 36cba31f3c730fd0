/*
 * Linux group names kept as static readonly strings; SettingsContainer gives settings files the
 * System group, paired with the root user.
 */
namespace SolbeLor.Embedded.Helper.Enumerations;

public static class LinuxGroup
{
	public static readonly string NoGroup      = "nogroup";
	public static readonly string Root         = "root";
	public static readonly string System       = "system";
	public static readonly string Management   = "mgnt";
	public static readonly string Config       = "config";
	public static readonly string Web          = "web";
}
