using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolbeLor.BaseCommon;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.Helper;

/// <summary>
/// Certificates of the HTTPS endpoints of the board.
/// </summary>
public static class CertificateHelper
{
    /// <summary>
    /// The certificate of the web interface: the one the user uploaded, else the stored self-signed
    /// one, else a new self-signed one that is stored for the next start.
    /// </summary>
    public static X509Certificate2 GetCertificate()
    {
        foreach (var file in new[] { CommonBodeDefinitions.UserCertificateWebUiFile, CommonBodeDefinitions.CertificateWebUiFile })
        {
            if (File.Exists(file))
            {
                return X509CertificateLoader.LoadPkcs12FromFile(file, CommonBodeDefinitions.CertificateWebUiPassword);
            }
        }

        var certificate = GetSelfSignedCertificate();
        File.WriteAllBytes(CommonBodeDefinitions.CertificateWebUiFile,
            certificate.Export(X509ContentType.Pfx, CommonBodeDefinitions.CertificateWebUiPassword));
        Log.Write(() => $"Self-signed certificate created: {CommonBodeDefinitions.CertificateWebUiFile}", "WebInterface");
        return certificate;
    }

    /// <summary>
    /// A new self-signed certificate for the host name of the device.
    /// </summary>
    public static X509Certificate2 GetSelfSignedCertificate()
    {
        var hostname = DeviceInformation.GetHostname();
        using var key = RSA.Create(CommonBodeDefinitions.CertificateWebUiKeyLength);
        var request = new CertificateRequest($"CN={hostname}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var alternativeNames = new SubjectAlternativeNameBuilder();
        alternativeNames.AddDnsName(hostname);
        request.CertificateExtensions.Add(alternativeNames.Build());
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));

        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddDays(CommonBodeDefinitions.CertificateWebUiKeyValidPeriod));
        // Reloaded from PKCS#12 so that the private key can be used by the TLS stack.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
