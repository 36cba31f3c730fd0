using System.ComponentModel.DataAnnotations;

namespace SolbeLor.Embedded.Helper.Enumerations;

/// <summary>
/// How the web interface is reached. The member name is written to the settings file; the other
/// names are the ones the hosts compare with and stand for the same values.
/// </summary>
public enum TransportSecurity
{
	[Display(Name = "HTTP")]
	InsecureHttp = 0,

	[Display(Name = "HTTP and HTTPS")]
	SecurePreferHttps = 1,

	[Display(Name = "HTTPS")]
	SecureOnly = 2,

	Http = InsecureHttp,
	HTTP = InsecureHttp,
	Regular = InsecureHttp,
	Https = SecureOnly
}
