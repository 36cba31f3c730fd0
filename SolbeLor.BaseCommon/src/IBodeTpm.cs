namespace SolbeLor.BaseCommon;

/// <summary>
/// The device's TPM as the hosts use it: it signs data with the device key that never leaves it.
/// </summary>
public interface IBodeTpm
{
    /// <summary>
    /// Signs the SHA-256 hash of the data with the device key.
    /// </summary>
    /// <param name="data">The data to sign</param>
    /// <returns>The ECDSA signature (r and s)</returns>
    byte[] CreateSignatureFromData(byte[] data);
}
