using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

/// <summary>
/// Checks the certificate of a device's web server when a client connects over HTTPS.
/// </summary>
public static class CertificateValidation
{
    /// <summary>
    /// Accepts a certificate the system trusts, or one that chains to the bundled root of the
    /// devices (<see cref="X509BodeChain"/>).
    /// </summary>
    public static bool ServerCertificateCustomValidationCallback(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
        => errors == SslPolicyErrors.None || (certificate != null && X509BodeChain.Build(certificate));
}
