/*
 * Checks certificates against a single self-signed root loaded from the application's file
 * resources. Build and Status share one static X509Chain, so Status reports the chain status of
 * the most recent Build call.
 */
using System.Security.Cryptography.X509Certificates;
using SolbeLor.VectorNetworkAnalysis.Communication.FileResources;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Helper;

public static class X509BodeChain
{
    private static readonly X509Chain Chain;
    
    static X509BodeChain()
    {
        var rootCertificate = new X509Certificate2(Files.RootCertificateSelfSignedFile());

        // CustomRootTrust makes the root in CustomTrustStore the only trust anchor, so chains
        // ending at system roots don't build, and revocation lists are not consulted.
        Chain = new X509Chain
        {
            ChainPolicy =
            {
                RevocationMode = X509RevocationMode.NoCheck,
                RevocationFlag = X509RevocationFlag.EntireChain,
                VerificationFlags = X509VerificationFlags.NoFlag,
                TrustMode = X509ChainTrustMode.CustomRootTrust,
            }
        };
        
        Chain.ChainPolicy.CustomTrustStore.Add(rootCertificate);
    }

    public static bool Build(X509Certificate2 cert)
    {
        return Chain.Build(cert);
    }
    
    public static X509ChainStatus[] Status => Chain.ChainStatus;
}
