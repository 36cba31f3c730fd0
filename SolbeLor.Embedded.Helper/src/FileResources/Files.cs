/*
 * Returns a bundled PEM certificate as bytes, looked up by ResourceHelper through the Files type
 * and its resource name.
 */
namespace SolbeLor.Embedded.Helper.FileResources;

using SolbeLor.BaseCommon;

internal class Files
{
	public static byte[] OmicronRootCaCertificateFile()
	{
		return ResourceHelper.GetBytes<Files>("SolbeLor.Embedded.Helper.FileResources.OMICRONRootCA.pem");
	}
}
