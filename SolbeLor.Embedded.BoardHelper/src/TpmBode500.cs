/*
 * Wraps a Linux TPM 2.0 device to keep a device serial number and a production date in NV storage,
 * to hold a persistent NIST P-256 signing key, and to get a device certificate from a remote
 * service. Reads of both NV values go through a PCR policy built by GetPolicy, which may first
 * extend an all-zero PCR, so every read depends on the current PCR state. Writes redefine the NV
 * space with that policy digest as its read policy and an auth code for writing. The signing key
 * is made on demand, persisted at a fixed handle, and then used for certificate requests,
 * signatures and verification. All TPM work shares the single Tpm2 instance opened in the
 * constructor and released by Dispose.
 */
namespace SolbeLor.Embedded.BoardHelper
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;

    using Helper;
    using Helper.Properties;

    using SolbeLor.BaseCommon;
    using SolbeLor.Tools.Common.Logging;

    using Tpm2Lib;

    /// <summary>
    /// Each public operation uses the Tpm connection and the fixed NV and persistent handles set in
    /// the constructor, so an instance must not be used after Dispose.
    /// </summary>
    public class TpmBode500 : IBodeTpm, IDisposable
    {
        private const string LogCategory = "Embedded";

        /// <summary>
        /// NV index holding the serial number; ReadSerialNumberWithPolicy reads it and
        /// ClearSerialNumberWithPolicy redefines it.
        /// </summary>
        private TpmHandle NvSerialNumberHandle { get; set; }

        /// <summary>
        /// Serial bytes staged by SetSerialNumberData; WriteSerialNumberWithPolicy writes nothing
        /// unless they have exactly the expected length.
        /// </summary>
        private byte[] NvSerialNumberData { get; set; }

        private TpmHandle NvProductionDateHandle { get; set; }

        /// <summary>
        /// Persistent handle where GenerateEccKey stores the signing key and where every read of
        /// the public key and every signature look for it.
        /// </summary>
        private TpmHandle EccPrimaryKeyHandle { get; set; }

        private Tpm2 Tpm { get; set; }

        private LinuxTpmDevice TpmDevice { get; set; }

        /// <summary>
        /// When true, ReadWriteSerial redefines and rewrites the serial NV space before reading it
        /// back; when false it only reads.
        /// </summary>
        public bool ClearAndWriteSerial { get; set; }

        public TpmBode500()
        {
            // The /dev/tpmrm0 node is the kernel's resource-managed TPM device, so handles and
            // sessions are managed per connection.
            this.TpmDevice = new LinuxTpmDevice("/dev/tpmrm0");
            this.TpmDevice.Connect();

            this.Tpm = new Tpm2(this.TpmDevice, Behavior.Strict);
            if (this.Tpm == null)
            {
                throw new Exception("TPM could not be initialized!");
            }

            // Only handle objects are built here; nothing is read from the TPM until a method uses
            // these handles.
            this.NvSerialNumberHandle = TpmHandle.NV(CommonBode500Definitions.SerialNumberNvIndex);
            this.NvProductionDateHandle = TpmHandle.NV(CommonBode500Definitions.ProductionDateNvIndex);
            this.EccPrimaryKeyHandle = TpmHandle.Persistent(CommonBode500Definitions.DeviceKeyPersistentIndex);
        }

        public string ReadSerial()
        {
            try
            {
                // The policy must be built from the same PCR the NV index was defined with,
                // otherwise the policy session fails and the read returns an empty string.
                var (serialPolicyDigest, _) = this.GetPolicy(CommonBode500Definitions.SerialNumberPcrIndex);
                var serial = this.ReadSerialNumberWithPolicy(serialPolicyDigest);

                return serial;
            }
            catch (Exception e)
            {
                Log.Write(() => $"Error during Read/Write Nv Data ({e.Message})", LogCategory);
                // Failures collapse to an empty string, the same result ReadSerialNumberWithPolicy
                // gives, so callers cannot tell an error from a missing serial.
                return string.Empty;
            }
        }

        public bool SetSerialNumberData(string serialNumber)
        {
            // The check is on UTF-8 byte length, not character count, so a non-ASCII character
            // takes up more than one of the fixed bytes and can make an otherwise correct string
            // fail.
            var serialNumberByte = Encoding.UTF8.GetBytes(serialNumber);
            var res = serialNumberByte.Length.Equals(CommonBode500Definitions.SerialNumberNvDataLength);
            if (res)
            {
                this.NvSerialNumberData = serialNumberByte;
            }

            return res;
        }

        /// <summary>
        /// Returns true only when a serial of at least two characters can be read back through the
        /// PCR policy, whether or not it was just rewritten.
        /// </summary>
        public bool ReadWriteSerial(byte[] authCode)
        {
            Log.Write(() => Resources.TpmCheck_ReadWriteHeader, LogCategory);
            try
            {
                var (serialPolicyDigest, _) = this.GetPolicy(CommonBode500Definitions.SerialNumberPcrIndex);

                if (this.ClearAndWriteSerial)
                {
                    // Order matters: the space is undefined and redefined with the policy digest
                    // first, and only then written with the same authCode given as the new index
                    // auth.
                    this.ClearSerialNumberWithPolicy(serialPolicyDigest?.Digest, authCode);
                    this.WriteSerialNumberWithPolicy(authCode);
                }

                var currentSerialNumber = this.ReadSerialNumberWithPolicy(serialPolicyDigest);
                // The read has already trimmed trailing NUL bytes, so a blank or one-character
                // result is treated as failure.
                if (currentSerialNumber.Length > 1)
                {
                    Log.Write(() => $"{Resources.TpmCheck_ReadSerial}{Resources.Ok}", LogCategory);
                    return true;
                }

                Log.Write(() => $"{Resources.TpmCheck_ReadSerial}{Resources.NotOk}", LogCategory, LogLevel.Error);
                return false;
            }
            catch (Exception e)
            {
                Log.Write(() => $"Error during Read/Write Nv Data ({e.Message})", LogCategory, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Variable properties go to the log, while fixed properties and capabilities go straight
        /// to the console.
        /// </summary>
        public void ListProperties()
        {
            if (this.Tpm == null)
            {
                return;
            }

            Log.Write(() => Resources.TpmCheck_HeaderProperties, LogCategory);
            this.ListVariableProperties();
            this.ListFixedProperties();
            this.ListCapabilities();
        }

        public void ShowSerial()
        {
            if (this.Tpm == null)
            {
                return;
            }

            try
            {
                var (serialPolicyDigest, _) = this.GetPolicy(CommonBode500Definitions.SerialNumberPcrIndex);
                var serial = this.ReadSerialNumberWithPolicy(serialPolicyDigest);

                Log.Write(() => $"{Resources.TpmCheck_ReadSerial}{serial}", LogCategory);
            }
            catch (Exception e)
            {
                Log.Write(() => $"Error during Read/Write Nv Data ({e.Message})", LogCategory, LogLevel.Error);
            }
        }

        public void GenerateEccKey()
        {
            Log.Write(() => $"Generating ECC-key inside TPM...", LogCategory);
            // The key is a signing-only P-256 ECDSA key with SHA-256, bound to this TPM and its
            // parent, with secret material made inside the TPM and use allowed through its (empty)
            // auth value.
            TpmPublic dataPublic = new TpmPublic(
                TpmAlgId.Sha256,
                ObjectAttr.Sign | ObjectAttr.FixedTPM | ObjectAttr.FixedParent | ObjectAttr.SensitiveDataOrigin | ObjectAttr.UserWithAuth,
                null,
                new EccParms(new SymDefObject(), new SchemeEcdsa(TpmAlgId.Sha256), EccCurve.NistP256, new NullKdfScheme()),
                new EccPoint());

            // A primary key under the owner hierarchy is created from the template alone, with no
            // extra creation data and no PCR selection.
            var primaryHandle = Tpm.CreatePrimary(
                TpmRh.Owner,
                new SensitiveCreate(),
                dataPublic,
                null,
                new PcrSelection[0],
                out _,
                out _,
                out _,
                out _);

            // EvictControl copies the transient key to the persistent handle, so it survives
            // reboots and is reachable by GetPublicPrimaryKey and the signing methods.
            Tpm.EvictControl(TpmRh.Owner, primaryHandle, this.EccPrimaryKeyHandle);
        }

        public ECDsa GetPublicPrimaryKey()
        {
            // Reads the public part of the persisted key; if nothing usable is stored there the
            // call throws, which CreateKeyAndCertificateSigningRequest uses as its signal to
            // generate the key.
            var primaryTpmKey = Tpm.ReadPublic(this.EccPrimaryKeyHandle, out _, out _);
            ECDsa publicKey = new ECDsaOpenSsl();
            if (primaryTpmKey.unique is EccPoint point)
            {
                // The TPM's EccPoint coordinates become the public point Q of an OpenSSL-backed
                // ECDsa on the P-256 curve, so the result can verify signatures but holds no
                // private key.
                publicKey.ImportParameters(new ECParameters { Q = new ECPoint { X = point.x, Y = point.y }, Curve = ECCurve.NamedCurves.nistP256 });
            }
            else
            {
                throw new FormatException("Public key was not an ECC-public key!");
            }

            return publicKey;
        }

        public void SavePublicKeyAsPemFile(string filename)
        {
            ECDsa publicKey = this.GetPublicPrimaryKey();
            if (publicKey == null)
            {
                throw new NullReferenceException("publicKey is null!");
            }

            // ExportSubjectPublicKeyInfo gives the DER SubjectPublicKeyInfo, which is base64
            // encoded between PEM public key markers before the file is written.
            var publicKeyAsAsn1 = publicKey.ExportSubjectPublicKeyInfo();
            var publicKeyPem = "-----BEGIN PUBLIC KEY-----" + "\n" +
                               Convert.ToBase64String(publicKeyAsAsn1, Base64FormattingOptions.InsertLineBreaks) + "\n" +
                               "-----END PUBLIC KEY-----";

            File.WriteAllText(filename, publicKeyPem);
        }

        public string CreateKeyAndCertificateSigningRequest(string serialnumber, string okiUrl)
        {
            using OkiBode500 okiBode500 = new OkiBode500(okiUrl, string.Empty);
            // The echo test's result is not checked here; it only contacts the service before the
            // request is built.
            okiBode500.EchoTest();

            ECDsa publicKey;
            try
            {
                // Any failure reading the key leads to one attempt to create and persist it, then
                // a second read; if that also fails the exception propagates.
                publicKey = this.GetPublicPrimaryKey();
            }
            catch
            {
                this.GenerateEccKey();
                publicKey = this.GetPublicPrimaryKey();
            }

            // The generator receives GetSignatureFromTpm as its signing callback, so the CSR is
            // signed inside the TPM while the private key never leaves it.
            Bode500X509SignatureGenerator generator = new Bode500X509SignatureGenerator(this.GetSignatureFromTpm, publicKey);
            // The subject common name is built from the serial number passed in, so each device
            // gets its own distinguished name.
            CertificateRequest test = new CertificateRequest("CN=BODE500-" + serialnumber + ",O=Example Instruments GmbH", publicKey, HashAlgorithmName.SHA256);

            var pem = test.CreateSigningRequestPem(generator);

            return pem;
        }

        public byte[] CreateSignatureFromSha256Hash(byte[] hash)
        {
            // Only a raw 32-byte SHA-256 digest is accepted; callers with plain data should use
            // CreateSignatureFromData, which hashes it first.
            if (hash.Length != 32)
            {
                Log.Write(() => $"Hash was not a SHA256 hash with 32 bytes! {hash.Length}", "Generic", LogLevel.Error);
                throw new ArgumentException("Hash was not a SHA256 hash with 32 bytes!");
            }

            Log.Write(() => $"Try to get Signature from TPM ...", "Generic", LogLevel.Debug);
            SignatureEcdsa signature;
            try
            {
                // The null hash-check ticket is passed because the key is not restricted, so the
                // TPM signs the digest as given.
                signature = Tpm.Sign(this.EccPrimaryKeyHandle, hash, new SchemeEcdsa(TpmAlgId.Sha256), TpmHashCheck.Null()) as SignatureEcdsa;
            }
            catch (TpmException e)
            {
                // For raw response code 0x921 the code resets the dictionary-attack lockout
                // through the lockout hierarchy before throwing, so the next attempt is not
                // blocked.
                if ((int)e.RawResponse == 0x921)
                {
                    Log.Write(() => "TPM lockout exception: " + e.ErrorString, "Generic", LogLevel.Error);
                    Tpm.DictionaryAttackLockReset(TpmRh.Lockout);
                    throw new CryptographicException("TPM lockout exception: " + e.ErrorString);
                }

                Log.Write(() => "TPM exception: " + e.ErrorString, "Generic", LogLevel.Error);
                throw new CryptographicException("TPM exception: " + e.ErrorString);
            }

            if (signature != null)
            {
                // The result is r followed by s, the fixed-width layout that VerifyHash expects by
                // default; for P-256 that is 32 bytes each, 64 in all.
                var signatureBytes = this.GetEcdsaSignatureBytes(signature);

                var publicKey = this.GetPublicPrimaryKey();
                // Each fresh signature is checked against the persisted public key before it is
                // returned, so a mismatch between key and signature shows up here rather than at
                // the receiver.
                var isValid = publicKey.VerifyHash(hash, signatureBytes);
                if (!isValid)
                {
                    throw new CryptographicException("Just created signature could not be validated!");
                }

                return signatureBytes;
            }

            Log.Write(() => "Failed to create ECDSA-signature on the TPM!", "Generic", LogLevel.Error);
            throw new CryptographicException("Failed to create ECDSA-signature on the TPM!");
        }

        public byte[] CreateSignatureFromData(byte[] data)
        {
            var hash = TpmHash.FromData(TpmAlgId.Sha256, data);
            return this.CreateSignatureFromSha256Hash(hash);
        }

        public void GetCertificateFromOki(string okiUrl, string okiAccessToken, string csr, string serialnumber, string fileNameToCreate)
        {
            using OkiBode500 okiBode500 = new OkiBode500(okiUrl, okiAccessToken);
            // Up to five rounds: each round tries the echo test, and on failure runs DNS and ping
            // diagnostics to the console, then waits one second before trying again.
            var retry = 0;
            const int maxRetry = 5;
            while (retry < maxRetry)
            {
                if (okiBode500.EchoTest())
                {
                    // On a successful echo the loop breaks with retry below the limit, so no error
                    // is thrown; any exception from the request itself propagates unchanged.
                    okiBode500.RequestCertificate(serialnumber, csr, fileNameToCreate);
                    break;
                }

                var hostName = Dns.GetHostName();
                var okiHostName = "oki.example";
                Console.WriteLine($"Echo test to OKI failed! Own hostname is: {hostName}. Trying to resolve {okiHostName}...");

                IPAddress ipOfOki = null;
                try
                {
                    // If the name cannot be resolved, ipOfOki stays null and the else branch pings
                    // a built-in address instead.
                    ipOfOki = Dns.GetHostAddresses(okiHostName).First();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Could not resolve hostname {okiHostName}. Exception: {e.Message}. Re-trying...");
                }

                var pings= new Ping();
                PingReply reply = null;

                if (ipOfOki != null)
                {
                    Console.WriteLine($"{okiHostName} could be resolved to {ipOfOki}. Now trying to ping the hostname...");
                    try
                    {
                        // A ping by name is tried first; only if it throws is the resolved address
                        // pinged directly.
                        reply = pings.Send(okiHostName);
                        if (reply.Status == IPStatus.Success)
                        {
                            Console.WriteLine("Ping successful. Re-Trying echo-test and certificate-creation...");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Ping of " + okiHostName + " failed!" + e.InnerException?.Message);
                        
                        try
                        {
                            Console.WriteLine($"Trying to ping IP-Address of OKI ({ipOfOki})");
                            reply = pings.Send(ipOfOki);
                            if (reply.Status == IPStatus.Success)
                            {
                                Console.WriteLine("Ping successful. Re-Trying echo-test and certificate-creation...");
                            }
                        }
                        catch (Exception e2)
                        {
                            Console.WriteLine($"Ping of {ipOfOki} failed!" + e2.InnerException?.Message);
                        }
                    }
                }
                else
                {
                    var okiDefaultIpAddress = "172.22.101.92";
                    Console.WriteLine("Trying to ping default IP address of OKI (" + okiDefaultIpAddress + ")");
                    try
                    {
                        reply = pings.Send(okiDefaultIpAddress);
                        if (reply.Status == IPStatus.Success)
                        {
                            Console.WriteLine("Ping successful. Re-Trying echo-test and certificate-creation...");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Failed to reach default IP address of OKI (" + okiDefaultIpAddress + ")! Exception: " + e.InnerException?.Message);
                    }
                }
            
                retry++;
                Thread.Sleep(1000);
            }

            // This holds only when all five echo tests failed; for example a success on the third
            // round leaves retry at 2.
            if (retry == maxRetry)
            {
                throw new Exception("Failed to create device certificate using OKI!");
            }
        }

        public bool VerifySignatureOverData(byte[] data, byte[] signature)
        {
            var hash = TpmHash.FromData(TpmAlgId.Sha256, data);
            return this.VerifySignatureOverSha256Hash(hash, signature);
        }

        public string ReadProductionDate()
        {
            // Like the serial read, this needs the PCR in the state the NV index was defined
            // against; the session is a policy session satisfied by RunPolicy.
            var (productionDatePolicyDigest, _) = this.GetPolicy(CommonBode500Definitions.ProductionDatePcrIndex);
            var day = Tpm.StartAuthSessionEx(
                TpmSe.Policy,
                TpmAlgId.Sha256);

            day.RunPolicy(
                Tpm,
                productionDatePolicyDigest);

            // Reads ProductionDateNvSize bytes from offset 0 through the policy session; errors
            // are not caught here and reach the caller.
            var productionDateInBytes = Tpm[day].NvRead(
                NvProductionDateHandle,
                NvProductionDateHandle,
                CommonBode500Definitions.ProductionDateNvSize,
                0);

            // The policy session is flushed right after the read so it does not take up a session
            // slot on the TPM.
            Tpm.FlushContext(day.Handle);

            // Decoded as ASCII with no trimming, so padding bytes stay in the returned string.
            var productionDate = Encoding.ASCII.GetString(productionDateInBytes);
            Log.Write(() => $"Read production date from TPM (NvIndex:{CommonBode500Definitions.ProductionDateNvIndex}) with a Length of:{CommonBode500Definitions.ProductionDateNvSize} -> {productionDate}", LogCategory);
            return productionDate;
        }

        public void WriteProductionDate(string date, byte[] authCode)
        {
            var (productionDatePolicyDigest, _) = this.GetPolicy(CommonBode500Definitions.ProductionDatePcrIndex);
            // The policy tree's digest becomes the read policy of the redefined index; if
            // GetPolicy returned no tree, nothing is written.
            this.WriteProductionDateWithPolicy(productionDatePolicyDigest?.Digest, date, authCode);
        }

        public bool VerifySignatureOverSha256Hash(byte[] hash, byte[] signature)
        {
            ECDsa publicKey = this.GetPublicPrimaryKey();
            return publicKey.VerifyHash(hash, signature);
        }

        public void ClearTpm()
        {
            // Clearing uses the platform hierarchy and removes owner-hierarchy objects, including
            // the persisted signing key and the NV indices defined under the owner.
            this.Tpm.Clear(TpmRh.Platform);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The Tpm2 wrapper is disposed before the device it talks through is closed.
            this.Tpm?.Dispose();

            this.TpmDevice?.Close();
            this.TpmDevice?.Dispose();

            this.TpmDevice = null;
        }

        /// <summary>
        /// Callback for the CSR generator: it hashes the data itself, so it takes the to-be-signed
        /// bytes, not a digest.
        /// </summary>
        private byte[] GetSignatureFromTpm(byte[] data, HashAlgorithmName hashAlgName)
        {
            if (hashAlgName != HashAlgorithmName.SHA256)
            {
                throw new ArgumentOutOfRangeException("Hashing algorithm not supported!");
            }

            Log.Write(() => $"Requesting signature from TPM...", LogCategory);
            var dataHash = TpmHash.FromData(TpmAlgId.Sha256, data);

            var signature = Tpm.Sign(this.EccPrimaryKeyHandle, dataHash, new SchemeEcdsa(TpmAlgId.Sha256), TpmHashCheck.Null()) as SignatureEcdsa;
            if (signature != null)
            {
                // X.509 ECDSA signatures are DER: a SEQUENCE of two INTEGERs r and s;
                // WriteIntegerUnsigned adds a leading zero byte when the top bit is set, so the
                // values are not read as negative.
                var writer = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
                writer.PushSequence();
                writer.WriteIntegerUnsigned(signature.signatureR);
                writer.WriteIntegerUnsigned(signature.signatureS);
                writer.PopSequence();
                var encoded = writer.Encode();

                return encoded;
            }

            throw new FormatException("Signature from the TPM was not an ECDSA-signature!");
        }

        private byte[] GetEcdsaSignatureBytes(SignatureEcdsa tpmSignature)
        {
            // This raw r-then-s form differs from the DER form built in GetSignatureFromTpm; it is
            // the form CreateSignatureFromSha256Hash returns and VerifyHash checks.
            return tpmSignature.signatureR.Concat(tpmSignature.signatureS).ToArray();
        }

        private void ListVariableProperties()
        {
            if (this.Tpm == null)
            {
                return;
            }

            // Asks for up to 1000 variable TPM properties starting at the first variable one; the
            // TPM may return fewer.
            this.Tpm.GetCapability(Cap.TpmProperties, (uint)Pt.PtVar, 1000, out var caps);

            var properties = ((TaggedTpmPropertyArray)caps).tpmProperty;
            foreach (var property in properties)
            {
                switch (property.property)
                {
                    // The permanent attributes are a bit field, so each flag is shown as set or
                    // clear by masking its bit.
                    case Pt.Permanent:
                        Log.Write(() => $"  {property.property}:", LogCategory);
                        Log.Write(() => $"    ownerAuthSet: \t{((property.value & 1) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    endorsementAuthSet: {((property.value & 2) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    lockoutAuthSet: \t{((property.value & 4) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    reserved1: \t\t{((property.value & 0xF8) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    disableClear: \t{((property.value & 0x100) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    inLockout: \t\t{((property.value & 0x200) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    tpmGeneratedEPS:\t{((property.value & 0x400) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    reserved2: \t\t{((property.value & 0xFFFFF800) != 0 ? "set" : "clear")}", LogCategory);
                        break;

                    // Startup-clear attributes are decoded the same way, one bit per hierarchy
                    // enable flag.
                    case Pt.StartupClear:
                        Log.Write(() => $"  {property.property}:", LogCategory);
                        Log.Write(() => $"    phEnable: \t\t{((property.value & 1) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    shEnable: \t\t{((property.value & 2) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    ehEnable: \t\t{((property.value & 4) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    phEnableNV: \t{((property.value & 8) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    reserved1:\t\t{((property.value & 0x7FFF_FFF0) != 0 ? "set" : "clear")}", LogCategory);
                        Log.Write(() => $"    orderly: \t\t{((property.value & 0xFFFF_FFFF_8000_0000) != 0 ? "set" : "clear")}", LogCategory);
                        break;
                    default:
                        // Names longer than 12 characters get no extra tab, so values line up for
                        // both short and long names.
                        Log.Write(() => $"  {property.property}:\t{(property.property.ToString().Length > 12 ? string.Empty : "\t")}{property.value:000000}", LogCategory);
                        break;
                }
            }

            Log.Write(() => Environment.NewLine, LogCategory);
        }

        private void ListFixedProperties()
        {
            if (this.Tpm == null)
            {
                return;
            }

            Console.WriteLine();
            this.Tpm.GetCapability(Cap.TpmProperties, (uint)Pt.PtFixed, 1000, out var caps);

            var properties = ((TaggedTpmPropertyArray)caps).tpmProperty;
            foreach (var property in properties)
            {
                Console.WriteLine($"  {property.property}:\t{(property.property.ToString().Length > 12 ? string.Empty : "\t")}{property.value:000000}");
            }
        }

        private void ListCapabilities()
        {
            if (this.Tpm == null)
            {
                return;
            }

            Console.WriteLine();
            this.Tpm.GetCapability(Cap.Algorithms, 0, 1000, out var cap);

            var algoProp = (AlgPropertyArray)cap;
            Console.WriteLine();
            Console.WriteLine(Resources.TpmCheck_SupportedAlgos);
            foreach (var alg in algoProp.algProperties)
            {
                Console.WriteLine($"  {alg.alg}");
            }

            Console.WriteLine();
            Console.WriteLine(Resources.TpmCheck_HeaderProperties);
            // Asks for one property starting at TotalCommands, so only the command count is
            // printed.
            this.Tpm.GetCapability(Cap.TpmProperties, (uint)Pt.TotalCommands, 0x1, out cap);
            var properties = ((TaggedTpmPropertyArray)cap).tpmProperty;
            foreach (var entry in properties)
            {
                Console.WriteLine($@"  {entry.property}: {entry.value}");
            }

            Console.WriteLine();
            Console.WriteLine(Resources.TpmCheck_SupportedCmds);
            // Requests up to 0x7C command-attribute entries starting from the first command code.
            this.Tpm.GetCapability(Cap.Commands, (uint)TpmCc.First, 0x7C, out cap);
            var commands = (CcaArray)cap;
            var attributes = new System.Collections.Generic.List<TpmCc>();
            foreach (var ca in commands.commandAttributes)
            {
                // Command code is in lowest 16 bits.
                var cc = (TpmCc)((uint)ca & (uint)0xFFFF);
                attributes.Add(cc);
                Console.WriteLine($"  {cc}");
            }

            Console.WriteLine();
            Console.WriteLine(Resources.TpmCheck_CmdsNotImplemented);
            // Each TpmCc enum value not reported by the TPM is printed as not implemented; enum
            // members sharing a value appear only if that value is missing.
            foreach (TpmCc cc in Enum.GetValues(typeof(TpmCc)))
            {
                if (attributes.Contains(cc))
                {
                    continue;
                }

                Console.WriteLine($"  {cc}");
            }

            this.Tpm.GetCapability(Cap.Pcrs, 0, 0xFF, out cap);
            var banks = ((PcrSelectionArray)cap).pcrSelections;

            Console.WriteLine();
            Console.WriteLine(Resources.TpmCheck_AvailablePcrBanks);
            foreach (var bank in banks)
            {
                var builder = new StringBuilder();
                builder.AppendFormat($"PCR bank for algorithm {bank.hash} has registers at index:");
                builder.AppendLine();
                // GetSelectedPcrs turns the bank's selection bitmap into register indices, printed
                // as a comma-separated list.
                foreach (uint pcr in bank.GetSelectedPcrs())
                {
                    builder.AppendFormat($"{pcr},");
                }

                Console.WriteLine(builder);
            }

            this.Tpm.GetCapability(Cap.PcrProperties, 0, 0xFF, out cap);

            Console.WriteLine();
            Console.WriteLine(Resources.TpmCheck_PcrAttributes);
            var props = ((TaggedPcrPropertyArray)cap).pcrProperty;
            foreach (var entry in props)
            {
                if (entry.tag != PtPcr.None)
                {
                    uint pcrIndex = 0;
                    var builder = new StringBuilder();
                    builder.AppendFormat($"PCR property {entry.tag} supported by these registers: ");
                    builder.AppendLine();
                    // Each pcrSelect byte covers eight registers, low bit first; for example 0x05
                    // in the second byte marks PCRs 8 and 10.
                    foreach (var bits in entry.pcrSelect)
                    {
                        for (var i = 0; i < 8; i++)
                        {
                            if ((bits & (1 << i)) != 0)
                            {
                                builder.AppendFormat($"{pcrIndex},");
                            }

                            pcrIndex++;
                        }
                    }

                    Console.WriteLine(builder);
                }
            }
        }

        /// <summary>
        /// Returns the policy tree used both to define and to read the NV indices, plus the PCR
        /// digests it was built from; both are null when no TPM is present.
        /// </summary>
        private (PolicyTree PolicyTree, Tpm2bDigest[] PcrValuesDigest) GetPolicy(uint pcrIndex)
        {
            if (this.Tpm == null)
            {
                return (null, null);
            }

            // The value used to extend the PCR comes from the serial-number definitions, whichever
            // PCR index is passed in.
            var pcrValue = CommonBode500Definitions.SerialNumberPcrValue;
            var pcrSelection = new PcrSelection(TpmAlgId.Sha256, new[] { pcrIndex });

            this.Tpm.PcrRead(
                new[]
                {
                    pcrSelection,
                },
                out var pcrSelectionOut,
                out var pcrValueDigest);

            // A register reading as all zero bytes is extended once with the fixed value, so later
            // calls in the same boot see a nonzero value and build the same policy without
            // extending again.
            if (pcrValueDigest[0].buffer.All(b => b == 0))
            {
                this.Tpm.PcrEvent(
                    TpmHandle.Pcr(pcrIndex),
                    pcrValue);

                // Reads the register again after the extend, so the policy is built from the real
                // extended value rather than a computed one.
                this.Tpm.PcrRead(
                    new[]
                    {
                        pcrSelection,
                    },
                    out pcrSelectionOut,
                    out pcrValueDigest);
            }

            var pcrValues = new PcrValueCollection(pcrSelectionOut, pcrValueDigest);

            var policyTree = new PolicyTree(TpmAlgId.Sha256);
            // The policy has a single PolicyPCR step, so its digest matches only while the
            // selected SHA-256 PCR holds exactly the value just read.
            policyTree.Create(new PolicyAce[] { new TpmPolicyPcr(pcrValues) });

            return (policyTree, pcrValueDigest);
        }

        private void WriteSerialNumberWithPolicy(byte[] authCode)
        {
            // Does nothing unless SetSerialNumberData has staged data of exactly the NV data
            // length; no error is raised in that case.
            if (this.Tpm == null
                || this.NvSerialNumberData?.Length != CommonBode500Definitions.SerialNumberNvDataLength)
            {
                return;
            }

            Log.Write(() => $"Writing to NVIndex:{CommonBode500Definitions.SerialNumberNvIndex} to TPM.", LogCategory);
            // Writing uses the index auth value, since the space is defined with AuthWrite and
            // authCode as its auth, as set in ClearSerialNumberWithPolicy.
            var authValue = new AuthValue(authCode);

            this.Tpm[authValue].NvWrite(
                this.NvSerialNumberHandle,
                this.NvSerialNumberHandle,
                this.NvSerialNumberData,
                0);

            Log.Write(() => $"Written: {BitConverter.ToString(this.NvSerialNumberData)}", LogCategory);
            // The second log line shows the text with trailing NUL padding removed.
            Log.Write(() => $"Written: {Encoding.UTF8.GetString(this.NvSerialNumberData).Trim('\0')}", LogCategory);
        }

        private void ClearSerialNumberWithPolicy(TpmHash policyHash, byte[] authCode)
        {
            if (this.Tpm == null || policyHash == null)
            {
                return;
            }

            // Errors are allowed so that undefining an index that does not exist yet does not
            // throw; the response code is only logged.
            this.Tpm._AllowErrors().NvUndefineSpace(TpmRh.Owner, this.NvSerialNumberHandle);

            Log.Write(() => $"NV-Space deleted: {this.Tpm._GetLastResponseCode()}", LogCategory);

            // Redefines the index with AuthWrite and PolicyRead: writes need authCode, reads need
            // a session that satisfies the PCR policy digest.
            this.Tpm.NvDefineSpace(TpmRh.Owner,
                authCode,
                new NvPublic(this.NvSerialNumberHandle, TpmAlgId.Sha256, NvAttr.Authwrite | NvAttr.Policyread, policyHash, CommonBode500Definitions.SerialNumberNvSize));

            Log.Write(() => $"NV-Space created: {this.Tpm._GetLastResponseCode()}", LogCategory);

            Log.Write(() => $"NV space at Index:{CommonBode500Definitions.SerialNumberNvIndex} cleared.", LogCategory);
        }

        private void WriteProductionDateWithPolicy(TpmHash policyHash, string date, byte[] authCode)
        {
            if (this.Tpm == null || policyHash == null)
            {
                return;
            }

            // Same undefine-then-define order as the serial number, so any earlier date is lost
            // before the new one is written.
            this.Tpm._AllowErrors().NvUndefineSpace(TpmRh.Owner, this.NvProductionDateHandle);

            Log.Write(() => $"NV-Space deleted: {this.Tpm._GetLastResponseCode()}", LogCategory);

            this.Tpm.NvDefineSpace(TpmRh.Owner,
                authCode,
                new NvPublic(this.NvProductionDateHandle, TpmAlgId.Sha256, NvAttr.Authwrite | NvAttr.Policyread, policyHash, CommonBode500Definitions.ProductionDateNvSize));

            Log.Write(() => $"NV-Space created: {this.Tpm._GetLastResponseCode()}", LogCategory);

            Log.Write(() => $"NV space at Index: {CommonBode500Definitions.ProductionDateNvIndex} cleared.", LogCategory);
            Log.Write(() => $"Writing to NVIndex:{CommonBode500Definitions.ProductionDateNvIndex} to TPM.", LogCategory);

            // ASCII bytes are written from offset 0; a date shorter than the defined size leaves
            // the rest of the index as it was after the redefine.
            var productionDateInByte = Encoding.ASCII.GetBytes(date);
            var authValue = new AuthValue(authCode);

            this.Tpm[authValue].NvWrite(
                this.NvProductionDateHandle,
                this.NvProductionDateHandle,
                productionDateInByte,
                0);

            Log.Write(() => $"Written date: {date}", LogCategory);
        }

        /// <summary>
        /// Returns an empty string when there is no TPM or policy, and for any failure during the
        /// session or read.
        /// </summary>
        private string ReadSerialNumberWithPolicy(PolicyTree policy)
        {
            if (this.Tpm == null || policy == null)
            {
                return string.Empty;
            }

            try
            {
                var day = this.Tpm.StartAuthSessionEx(
                    TpmSe.Policy,
                    TpmAlgId.Sha256);

                // Running the policy replays the PolicyPCR step in the session, which succeeds
                // only if the PCR still matches the value captured in the tree.
                day.RunPolicy(
                    this.Tpm,
                    policy);

                // Reads SerialNumberNvDataLength bytes, the length SetSerialNumberData enforces,
                // rather than the full defined NV size.
                var serialNoBytes = this.Tpm[day].NvRead(
                    this.NvSerialNumberHandle,
                    this.NvSerialNumberHandle,
                    (ushort)CommonBode500Definitions.SerialNumberNvDataLength,
                    0);

                this.Tpm.FlushContext(day.Handle);

                // Trailing NUL bytes are trimmed so a serial shorter than the field reads back
                // without padding.
                var serialNumber = Encoding.UTF8.GetString(serialNoBytes).Trim('\0');
                Log.Write(() => $"Read SerialNumber from TPM (NvIndex:{CommonBode500Definitions.SerialNumberNvIndex}) with a Length of:{CommonBode500Definitions.SerialNumberNvDataLength} -> {serialNumber}", LogCategory);
                return serialNumber;
            }
            catch (Exception exp)
            {
                Log.Write(() => $"Failed reading NV data WITH policy: {exp}", LogCategory, LogLevel.Error);
                return string.Empty;
            }
        }
    }
}
