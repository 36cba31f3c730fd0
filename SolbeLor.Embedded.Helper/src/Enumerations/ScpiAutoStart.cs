namespace SolbeLor.Embedded.Helper.Enumerations;

/// <summary>
/// Whether the SCPI runner is started and advertised. The member name is written to the settings file.
/// </summary>
public enum ScpiAutoStart
{
	Disabled = 0,
	AdvertisementAndService = 1,

	Disable = Disabled
}
