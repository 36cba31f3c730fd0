using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

/// <summary>
/// Checks the server certificate of a device that is asked over HTTPS.
/// </summary>
public static class CertificateValidation
{
    /// <summary>
    /// Accepts a certificate that the system trusts, or one whose chain builds to the bundled root
    /// of the devices (<see cref="X509BodeChain"/>), whatever address the device was reached at.
    /// </summary>
    public static bool ServerCertificateCustomValidationCallback(HttpRequestMessage request, X509Certificate2? certificate,
        X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        if (sslPolicyErrors == SslPolicyErrors.None)
            return true;

        return certificate != null && X509BodeChain.Build(certificate);
    }
}
