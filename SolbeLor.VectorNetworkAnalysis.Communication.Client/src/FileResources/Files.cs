/*
 * Reads embedded resources for a per-runtime host archive, its hash text and a signed base64 hash,
 * with each resource name built from the runtime string.
 */
using SolbeLor.BaseCommon;

namespace SolbeLor.VectorNetworkAnalysis.Communication.Client.FileResources
{
    internal class Files
    {
        /// <summary>
        /// For runtime "abc", the name ends in DeviceCommunicationHost_abc.zip.
        /// </summary>
        public static byte[] DeviceCommunicationHost(string runtime) =>
            ResourceHelper.GetBytes<Files>($"SolbeLor.VectorNetworkAnalysis.Communication.Client.FileResources.DeviceCommunicationHost_{runtime}.zip");

        /// <summary>
        /// Trim removes surrounding whitespace, such as a trailing newline, from the stored text.
        /// </summary>
        public static string DeviceCommunicationHostHash(string runtime) =>
            ResourceHelper.GetString<Files>($"SolbeLor.VectorNetworkAnalysis.Communication.Client.FileResources.DeviceCommunicationHost_{runtime}.zip.hash").Trim();

        public static string DeviceCommunicationHostSignature(string runtime) =>
            ResourceHelper.GetString<Files>($"SolbeLor.VectorNetworkAnalysis.Communication.Client.FileResources.DeviceCommunicationHost_{runtime}.zip.hash_base64.signed").Trim();
    }
}
