// Stand-in for the TPM 2.0 library (namespace Tpm2Lib), which is not served here: a software TPM with
// only the commands the code calls. Its state lies in files of one folder, named by the environment
// variable TPM_STANDIN_DIR (default /var/lib/tpm-standin, inside the board stand-in): NV indices in
// nv/, persistent keys (ECDSA P-256) in persistent/, PCR values (SHA-256 bank) in pcr/, and the count
// of failed authorizations in lockout.
using System.Security.Cryptography;
using System.Text.Json;

namespace Tpm2Lib;

/// <summary>The connection to a TPM.</summary>
public abstract class Tpm2Device : IDisposable
{
    public abstract void Connect();

    public abstract void Close();

    public void Dispose()
    {
        Close();
        GC.SuppressFinalize(this);
    }

    internal abstract string StateFolder { get; }
}

/// <summary>
/// The TPM a device path names; here the software TPM whose state lies in the stand-in folder.
/// </summary>
public class LinuxTpmDevice(string devicePath) : Tpm2Device
{
    internal override string StateFolder { get; } =
        Environment.GetEnvironmentVariable("TPM_STANDIN_DIR") ?? "/var/lib/tpm-standin";

    public string DevicePath { get; } = devicePath;

    /// <summary>
    /// Only creates the state folder; DevicePath is never opened, unlike Tpm2Lib's LinuxTpmDevice,
    /// which opens that device file.
    /// </summary>
    public override void Connect()
    {
        Directory.CreateDirectory(StateFolder);
    }

    public override void Close()
    {
    }
}

/// <summary>
/// The commands of the software TPM. An authorization (policy session or auth value) set with the
/// indexer applies to the next command only.
/// </summary>
public class Tpm2 : IDisposable
{
    private const int MaxAuthFailures = 32;
    private const int PcrCount = 24;

    private readonly Tpm2Device device;
    private readonly Dictionary<uint, ECDsa> transientObjects = [];
    private readonly Dictionary<uint, AuthSession> sessions = [];
    private uint nextTransientHandle = 0x80000000;
    private uint nextSessionHandle = 0x03000000;
    private SessionBase? nextAuthorization;
    private bool allowErrors;
    private TpmRc lastResponseCode;

    public Tpm2(Tpm2Device device, Behavior behavior)
    {
        this.device = device;
        foreach (var folder in new[] { "nv", "persistent", "pcr" })
        {
            Directory.CreateDirectory(Path.Combine(device.StateFolder, folder));
        }
    }

    /// <summary>Authorizes the next command.</summary>
    public Tpm2 this[SessionBase authorization]
    {
        get
        {
            nextAuthorization = authorization;
            return this;
        }
    }

    /// <summary>The next command returns a failure as a response code instead of throwing it.</summary>
    public Tpm2 _AllowErrors()
    {
        allowErrors = true;
        return this;
    }

    public TpmRc _GetLastResponseCode() => lastResponseCode;

    #region Objects

    public TpmHandle CreatePrimary(TpmHandle primaryHandle, SensitiveCreate inSensitive, TpmPublic inPublic,
        byte[]? outsideInfo, PcrSelection[] creationPcr, out TpmPublic outPublic, out CreationData creationData,
        out byte[] creationHash, out TkCreation creationTicket)
    {
        TpmHandle handle;
        (handle, outPublic, creationData, creationHash, creationTicket) = Execute(_ =>
        {
            if (inPublic.parameters.curveID != EccCurve.NistP256 || inPublic.parameters.scheme.hashAlg != TpmAlgId.Sha256)
            {
                throw new TpmException(TpmRc.Value, "only ECDSA P-256 with SHA-256 keys");
            }

            // Each call makes a new random key, unlike a TPM, which derives a primary key from the
            // hierarchy seed so that the same template gives the same key.
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var created = new TpmHandle(nextTransientHandle++);
            transientObjects[created.handle] = key;
            return (created, PublicArea(key, inPublic.objectAttributes), new CreationData(), SHA256.HashData([]), new TkCreation());
        });
        return handle;
    }

    /// <summary>Makes a transient object persistent under the given handle.</summary>
    public void EvictControl(TpmHandle auth, TpmHandle objectHandle, TpmHandle persistentHandle)
    {
        Execute(_ =>
        {
            var file = PersistentFile(persistentHandle);
            if (File.Exists(file))
            {
                throw new TpmException(TpmRc.NvDefined, $"persistent handle {persistentHandle} in use");
            }

            File.WriteAllBytes(file, LoadKey(objectHandle).ExportPkcs8PrivateKey());
            return true;
        });
    }

    public TpmPublic ReadPublic(TpmHandle objectHandle, out byte[] name, out byte[] qualifiedName)
    {
        // Always reports Sign as the attributes, not those the key was created with as a TPM
        // would.
        var area = Execute(_ => PublicArea(LoadKey(objectHandle), ObjectAttr.Sign));
        var point = (EccPoint)area.unique;
        // The name hashes only x and y of the point, unlike a TPM, whose name is the nameAlg
        // followed by the digest of the whole marshalled public area.
        name = [0x00, 0x0B, .. SHA256.HashData([.. point.x, .. point.y])];
        qualifiedName = name;
        return area;
    }

    public ISignatureUnion Sign(TpmHandle keyHandle, byte[] digest, SchemeEcdsa inScheme, TpmHashCheck validation)
    {
        return Execute(_ =>
        {
            if (digest.Length != 32)
            {
                throw new TpmException(TpmRc.Size, "digest is no SHA-256 digest");
            }

            var signature = LoadKey(keyHandle).SignHash(digest);
            return (ISignatureUnion)new SignatureEcdsa(TpmAlgId.Sha256, signature[..32], signature[32..]);
        });
    }

    public void FlushContext(TpmHandle flushHandle)
    {
        Execute(_ => sessions.Remove(flushHandle.handle) || transientObjects.Remove(flushHandle.handle)
            ? true
            : throw new TpmException(TpmRc.Handle, $"no session or object {flushHandle}"));
    }

    #endregion

    #region PCR and sessions

    public uint PcrRead(PcrSelection[] pcrSelectionIn, out PcrSelection[] pcrSelectionOut, out Tpm2bDigest[] pcrValues)
    {
        pcrValues = Execute(_ => pcrSelectionIn.SelectMany(s => s.GetSelectedPcrs()).Select(p => new Tpm2bDigest(ReadPcr(p))).ToArray());
        pcrSelectionOut = pcrSelectionIn;
        // Returns how many PCR files exist, not the PCR update counter a TPM returns, which grows
        // with every extend.
        return (uint)Directory.GetFiles(Path.Combine(device.StateFolder, "pcr")).Length;
    }

    /// <summary>Extends the PCR with the digest of the event data: pcr' = H(pcr || H(data)).</summary>
    public TpmHash[] PcrEvent(TpmHandle pcrHandle, byte[] eventData)
    {
        return Execute(_ =>
        {
            if (pcrHandle.handle >= PcrCount)
            {
                throw new TpmException(TpmRc.Value, $"no PCR {pcrHandle}");
            }

            var eventDigest = SHA256.HashData(eventData);
            File.WriteAllBytes(PcrFile(pcrHandle.handle), SHA256.HashData([.. ReadPcr(pcrHandle.handle), .. eventDigest]));
            return new[] { new TpmHash(TpmAlgId.Sha256, eventDigest) };
        });
    }

    public AuthSession StartAuthSessionEx(TpmSe sessionType, TpmAlgId authHash)
    {
        return Execute(_ =>
        {
            var session = new AuthSession(new TpmHandle(nextSessionHandle++));
            sessions[session.Handle.handle] = session;
            return session;
        });
    }

    #endregion

    #region NV

    public void NvDefineSpace(TpmHandle authHandle, byte[] auth, NvPublic publicInfo)
    {
        Execute(_ =>
        {
            var file = NvFile(publicInfo.nvIndex);
            if (File.Exists(file))
            {
                throw new TpmException(TpmRc.NvDefined, $"NV index {publicInfo.nvIndex} is defined");
            }

            WriteNvIndex(file, new NvIndex((uint)publicInfo.attributes, publicInfo.authPolicy, auth,
                new byte[publicInfo.dataSize], false));
            return true;
        });
    }

    public void NvUndefineSpace(TpmHandle authHandle, TpmHandle nvIndex)
    {
        Execute(_ =>
        {
            var file = NvFile(nvIndex);
            if (!File.Exists(file))
            {
                throw new TpmException(TpmRc.Handle, $"NV index {nvIndex} is not defined");
            }

            File.Delete(file);
            return true;
        });
    }

    /// <summary>Writes with the index's auth value (Authwrite).</summary>
    public void NvWrite(TpmHandle authHandle, TpmHandle nvIndex, byte[] data, ushort offset)
    {
        Execute(authorization =>
        {
            var file = NvFile(nvIndex);
            var index = ReadNvIndex(file, nvIndex);
            if (((NvAttr)index.Attributes & NvAttr.Authwrite) == 0 || authorization is not AuthValue authValue)
            {
                throw new TpmException(TpmRc.AuthFail, "write needs the auth value of the index");
            }

            CheckAuthValue(index.AuthValue, authValue.Value);
            if (offset + data.Length > index.Data.Length)
            {
                throw new TpmException(TpmRc.NvRange, $"{data.Length} bytes at {offset} exceed the index");
            }

            data.CopyTo(index.Data, offset);
            WriteNvIndex(file, index with { Written = true });
            return true;
        });
    }

    /// <summary>Reads with a policy session that satisfies the index's policy (Policyread).</summary>
    public byte[] NvRead(TpmHandle authHandle, TpmHandle nvIndex, ushort size, ushort offset)
    {
        return Execute(authorization =>
        {
            var index = ReadNvIndex(NvFile(nvIndex), nvIndex);
            if (((NvAttr)index.Attributes & NvAttr.Policyread) == 0 || authorization is not AuthSession session ||
                !CryptographicOperations.FixedTimeEquals(session.PolicyDigest, index.AuthPolicy))
            {
                throw new TpmException(TpmRc.PolicyFail, "the session does not satisfy the policy of the index");
            }

            if (!index.Written)
            {
                throw new TpmException(TpmRc.NvUninitialized, $"NV index {nvIndex} was never written");
            }

            if (offset + size > index.Data.Length)
            {
                throw new TpmException(TpmRc.NvRange, $"{size} bytes at {offset} exceed the index");
            }

            return index.Data[offset..(offset + size)];
        });
    }

    #endregion

    #region Hierarchy and capabilities

    /// <summary>Removes the owner's NV indices and persistent keys and the failed authorizations.</summary>
    public void Clear(TpmHandle authHandle)
    {
        Execute(_ =>
        {
            // Deletes every NV index and persistent key whatever its hierarchy, unlike TPM2_Clear,
            // which keeps the platform ones.
            foreach (var file in Directory.GetFiles(Path.Combine(device.StateFolder, "nv"))
                         .Concat(Directory.GetFiles(Path.Combine(device.StateFolder, "persistent"))))
            {
                File.Delete(file);
            }

            File.Delete(LockoutFile);
            return true;
        });
    }

    public void DictionaryAttackLockReset(TpmHandle lockHandle)
    {
        Execute(_ =>
        {
            File.Delete(LockoutFile);
            return true;
        });
    }

    /// <summary>Describes this software TPM; returns 1 if more values follow the requested count.</summary>
    public byte GetCapability(Cap capability, uint property, uint propertyCount, out ICapabilitiesUnion capabilityData)
    {
        var commands = Enum.GetValues<TpmCc>().Where(c => c != TpmCc.First).ToArray();
        var failures = AuthFailures();
        (ICapabilitiesUnion data, int total) result = capability switch
        {
            Cap.TpmProperties => Take(new[]
            {
                new TaggedProperty(Pt.TotalCommands, (uint)commands.Length),
                // no hierarchy auth set; in lockout after too many failed authorizations
                new TaggedProperty(Pt.Permanent, failures >= MaxAuthFailures ? 0x200u : 0),
                // all hierarchies enabled
                new TaggedProperty(Pt.StartupClear, 0xF)
            }.Where(p => (uint)p.property >= property).ToArray(), propertyCount, p => new TaggedTpmPropertyArray(p)),
            Cap.Algorithms => Take(new[] { TpmAlgId.Sha256, TpmAlgId.Ecdsa, TpmAlgId.Ecc }
                .Where(a => (uint)a >= property).Select(a => new AlgProperty(a)).ToArray(), propertyCount, a => new AlgPropertyArray(a)),
            Cap.Commands => Take(commands.Where(c => (uint)c >= property).Select(c => (CcAttr)(uint)c).ToArray(),
                propertyCount, c => new CcaArray(c)),
            Cap.Pcrs => (new PcrSelectionArray([new PcrSelection(TpmAlgId.Sha256, Enumerable.Range(0, PcrCount).Select(i => (uint)i).ToArray())]), 1),
            Cap.PcrProperties => (new TaggedPcrPropertyArray([]), 0),
            _ => throw new TpmException(TpmRc.Value, $"capability {capability} not supported")
        };
        capabilityData = result.data;
        return (byte)(result.total > propertyCount ? 1 : 0);

        static (ICapabilitiesUnion, int) Take<T>(T[] items, uint count, Func<T[], ICapabilitiesUnion> create) =>
            (create(items.Take((int)Math.Min(count, int.MaxValue)).ToArray()), items.Length);
    }

    #endregion

    public void Dispose()
    {
        foreach (var key in transientObjects.Values)
        {
            key.Dispose();
        }

        transientObjects.Clear();
        sessions.Clear();
        GC.SuppressFinalize(this);
    }

    #region State

    private record NvIndex(uint Attributes, byte[] AuthPolicy, byte[] AuthValue, byte[] Data, bool Written);

    private string LockoutFile => Path.Combine(device.StateFolder, "lockout");

    private string NvFile(TpmHandle nvIndex) => Path.Combine(device.StateFolder, "nv", $"{nvIndex.handle:X8}.json");

    private string PersistentFile(TpmHandle handle) => Path.Combine(device.StateFolder, "persistent", $"{handle.handle:X8}.key");

    private string PcrFile(uint pcr) => Path.Combine(device.StateFolder, "pcr", $"{pcr}.bin");

    /// <summary>Runs a command with the authorization set for it; records its response code.</summary>
    private T Execute<T>(Func<SessionBase?, T> command)
    {
        var authorization = nextAuthorization;
        var allow = allowErrors;
        nextAuthorization = null;
        allowErrors = false;
        try
        {
            var result = command(authorization);
            lastResponseCode = TpmRc.Success;
            return result;
        }
        catch (TpmException e)
        {
            lastResponseCode = e.RawResponse;
            if (allow)
            {
                return default!;
            }

            throw;
        }
    }

    private static TpmPublic PublicArea(ECDsa key, ObjectAttr attributes)
    {
        var parameters = key.ExportParameters(false);
        return new TpmPublic(TpmAlgId.Sha256, attributes, null,
            new EccParms(new SymDefObject(), new SchemeEcdsa(TpmAlgId.Sha256), EccCurve.NistP256, new NullKdfScheme()),
            new EccPoint(parameters.Q.X!, parameters.Q.Y!));
    }

    private ECDsa LoadKey(TpmHandle handle)
    {
        if (transientObjects.TryGetValue(handle.handle, out var transient))
        {
            return transient;
        }

        var file = PersistentFile(handle);
        if (!File.Exists(file))
        {
            throw new TpmException(TpmRc.Handle, $"no object {handle}");
        }

        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(file), out _);
        return key;
    }

    private byte[] ReadPcr(uint pcr) => File.Exists(PcrFile(pcr)) ? File.ReadAllBytes(PcrFile(pcr)) : new byte[32];

    private NvIndex ReadNvIndex(string file, TpmHandle nvIndex) =>
        File.Exists(file)
            ? JsonSerializer.Deserialize<NvIndex>(File.ReadAllText(file))!
            : throw new TpmException(TpmRc.Handle, $"NV index {nvIndex} is not defined");

    private static void WriteNvIndex(string file, NvIndex index) => File.WriteAllText(file, JsonSerializer.Serialize(index));

    private int AuthFailures() => File.Exists(LockoutFile) ? int.Parse(File.ReadAllText(LockoutFile)) : 0;

    /// <summary>A wrong auth value counts as a failure; after too many the TPM is locked out.</summary>
    private void CheckAuthValue(byte[] expected, byte[] given)
    {
        var failures = AuthFailures();
        if (failures >= MaxAuthFailures)
        {
            throw new TpmException(TpmRc.Lockout, "locked out after failed authorizations");
        }

        if (!CryptographicOperations.FixedTimeEquals(expected, given))
        {
            File.WriteAllText(LockoutFile, (failures + 1).ToString());
            throw new TpmException(TpmRc.AuthFail, "wrong auth value");
        }
    }

    #endregion
}
