using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SolbeLor.Embedded.Helper
{
    /// <summary>
    /// A class that represents a Digital Signature Generator for bode500
    /// </summary>
    public class Bode500X509SignatureGenerator : X509SignatureGenerator
    {
        /// <summary>
        /// Built only from the public key, so it supplies the algorithm identifier and encoded key
        /// but is never asked to sign.
        /// </summary>
        private readonly X509SignatureGenerator baseSignatureGenerator;
        /// <summary>
        /// Receives the data to be signed and the hash name, and must return a signature that
        /// matches the identifier the ECDsa key produces.
        /// </summary>
        private readonly Func<byte[], HashAlgorithmName, byte[]> signatureGeneratorCallback;

        /// <summary>
        /// Initializes a new instance of the <see cref="Bode500X509SignatureGenerator"/> class
        /// </summary>
        /// <param name="signatureGenerator">The delegate to be called when the Signature is to be done</param>
        /// <param name="publicKey">The public key</param>
        public Bode500X509SignatureGenerator(Func<byte[], HashAlgorithmName, byte[]> signatureGenerator, ECDsa publicKey)
        {
            // CreateForECDsa throws on a null key, so construction fails before the callback is
            // stored.
            baseSignatureGenerator = CreateForECDsa(publicKey);
            signatureGeneratorCallback = signatureGenerator;
        }

        /// <summary>
        /// Gets the signature algorithm identifier
        /// </summary>
        /// <param name="hashAlgorithm">The hash algorithm</param>
        /// <returns>An array of bytes that contains signature algorithm identifier</returns>
        public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
        {
            return baseSignatureGenerator.GetSignatureAlgorithmIdentifier(hashAlgorithm);
        }

        /// <summary>
        /// Signs the specified data with the specified hash algorithm
        /// </summary>
        /// <param name="data">The data</param>
        /// <param name="hashAlgorithm">The hash algorithm</param>
        /// <returns>An array of bytes that contains signature</returns>
        public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
        {
            // The result goes into the certificate unchecked; the callback alone decides how the
            // data is hashed and signed.
            return signatureGeneratorCallback(data, hashAlgorithm);
        }

        /// <summary>
        /// Returns the public key to be encoded into the certificate
        /// </summary>
        /// <returns>The public key to be encoded into the certificate</returns>
        protected override PublicKey BuildPublicKey()
        {
            // The certificate carries the key given to the constructor, not any key the callback
            // signs with.
            return baseSignatureGenerator.PublicKey;
        }
    }
}
