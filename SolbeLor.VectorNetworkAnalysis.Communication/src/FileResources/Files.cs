/*
 * Exposes certificate files embedded in the assembly as byte arrays; each method passes one fixed
 * manifest resource name under the FileResources namespace to ResourceHelper.GetBytes, with Files
 * as the type argument.
 */
using SolbeLor.BaseCommon;

namespace SolbeLor.VectorNetworkAnalysis.Communication.FileResources;

internal class Files
{
    public static byte[] RootCertificateSelfSignedFile()
    {
        // Moving or renaming a file under FileResources changes its manifest resource name, so any
        // such change must be made in this string as well.
        return ResourceHelper.GetBytes<Files>(@"SolbeLor.VectorNetworkAnalysis.Communication.FileResources.RootCA.crt");
    }
    
    public static byte[] VeltetoBinarySignerCertificateFile()
    {
        return ResourceHelper.GetBytes<Files>(@"SolbeLor.VectorNetworkAnalysis.Communication.FileResources.velteto_binary_signer_2.cer");
    }

    public static byte[] VeltetoProductIssuingCa2CertificateFile()
    {
        return ResourceHelper.GetBytes<Files>(@"SolbeLor.VectorNetworkAnalysis.Communication.FileResources.VELTETOProductIssuingCA2.pem");
    }

    public static byte[] VeltetoProductRootCa1CertificateFile()
    {
        return ResourceHelper.GetBytes<Files>(@"SolbeLor.VectorNetworkAnalysis.Communication.FileResources.VELTETOProductRootCA1.pem");
    }
}
