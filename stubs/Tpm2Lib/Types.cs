// Stand-in for the TPM 2.0 library (namespace Tpm2Lib), which is not served here: the constants and
// structures of the software TPM in Tpm2.cs, only those the code calls. Values follow the TPM 2.0
// specification.
using System.Security.Cryptography;

namespace Tpm2Lib;

public enum TpmAlgId : ushort
{
    Sha256 = 0x000B,
    Null = 0x0010,
    Ecdsa = 0x0018,
    Ecc = 0x0023
}

public enum EccCurve : ushort
{
    NistP256 = 0x0003
}

/// <summary>Permanent handles of the hierarchies.</summary>
public enum TpmRh : uint
{
    Owner = 0x40000001,
    Lockout = 0x4000000A,
    Platform = 0x4000000C
}

public enum TpmSe : byte
{
    Policy = 0x01
}

public enum Behavior
{
    Strict
}

[Flags]
public enum ObjectAttr : uint
{
    FixedTPM = 0x00000002,
    FixedParent = 0x00000010,
    SensitiveDataOrigin = 0x00000020,
    UserWithAuth = 0x00000040,
    Sign = 0x00040000
}

[Flags]
public enum NvAttr : uint
{
    Authwrite = 0x00000004,
    Policyread = 0x00080000
}

/// <summary>Response codes.</summary>
public enum TpmRc : uint
{
    Success = 0x000,
    Value = 0x084,
    Handle = 0x08B,
    AuthFail = 0x08E,
    PolicyFail = 0x099,
    Size = 0x095,
    NvRange = 0x146,
    NvUninitialized = 0x14A,
    NvDefined = 0x14C,
    Lockout = 0x921
}

/// <summary>Command codes of the commands the software TPM carries out.</summary>
public enum TpmCc : uint
{
    First = 0x11F,
    EvictControl = 0x120,
    NvUndefineSpace = 0x122,
    Clear = 0x126,
    NvDefineSpace = 0x12A,
    CreatePrimary = 0x131,
    NvWrite = 0x137,
    DictionaryAttackLockReset = 0x139,
    PcrEvent = 0x13C,
    NvRead = 0x14E,
    Sign = 0x15D,
    FlushContext = 0x165,
    ReadPublic = 0x173,
    StartAuthSession = 0x176,
    GetCapability = 0x17A,
    PcrRead = 0x17E,
    PolicyPCR = 0x17F
}

/// <summary>Command attributes; the low 16 bits hold the command index.</summary>
public enum CcAttr : uint
{
}

public enum Cap : uint
{
    Algorithms = 0,
    Commands = 2,
    Pcrs = 5,
    TpmProperties = 6,
    PcrProperties = 7
}

/// <summary>Property tags: fixed ones from PtFixed, variable ones from PtVar.</summary>
public enum Pt : uint
{
    PtFixed = 0x100,
    TotalCommands = 0x129,
    PtVar = 0x200,
    Permanent = 0x200,
    StartupClear = 0x201
}

public enum PtPcr : uint
{
    None = 0
}

/// <summary>
/// A handle: NV indices 0x01xxxxxx, persistent objects 0x81xxxxxx, PCRs by their number.
/// </summary>
public class TpmHandle(uint handle)
{
    public uint handle = handle;

    public static TpmHandle NV(uint index) => new(0x01000000 | (index & 0x00FFFFFF));

    public static TpmHandle Persistent(uint index) => new(0x81000000 | (index & 0x00FFFFFF));

    public static TpmHandle Pcr(uint index) => new(index);

    public static implicit operator TpmHandle(TpmRh handle) => new((uint)handle);

    public override string ToString() => $"0x{handle:X8}";
}

public class Tpm2bDigest(byte[] buffer)
{
    public byte[] buffer = buffer;
}

/// <summary>A digest; only SHA-256 is carried out.</summary>
public class TpmHash(TpmAlgId hashAlg, byte[] digest)
{
    public TpmAlgId HashAlg { get; } = hashAlg;

    public byte[] HashData { get; } = digest;

    /// <summary>
    /// Any algorithm but SHA-256 throws a TpmException with Value here, unlike the library's
    /// TpmHash, which also hashes with its other supported algorithms such as SHA-1 and SHA-384.
    /// </summary>
    public static TpmHash FromData(TpmAlgId hashAlg, byte[] data) =>
        hashAlg == TpmAlgId.Sha256
            ? new TpmHash(hashAlg, SHA256.HashData(data))
            : throw new TpmException(TpmRc.Value, $"hash algorithm {hashAlg} not supported");

    public static implicit operator byte[](TpmHash hash) => hash.HashData;
}

/// <summary>Proof that the TPM computed a digest; the null ticket proves nothing.</summary>
public class TpmHashCheck
{
    public static TpmHashCheck Null() => new();
}

public class SymDefObject;

public class NullKdfScheme;

public class SensitiveCreate;

public class CreationData;

public class TkCreation;

public class SchemeEcdsa(TpmAlgId hashAlg)
{
    public TpmAlgId hashAlg = hashAlg;
}

public class EccParms(SymDefObject symmetric, SchemeEcdsa scheme, EccCurve curveID, NullKdfScheme kdf)
{
    public SymDefObject symmetric = symmetric;
    public NullKdfScheme kdf = kdf;
    public SchemeEcdsa scheme = scheme;
    public EccCurve curveID = curveID;
}

public interface IPublicIdUnion;

public class EccPoint : IPublicIdUnion
{
    public byte[] x = [];
    public byte[] y = [];

    public EccPoint()
    {
    }

    public EccPoint(byte[] x, byte[] y)
    {
        this.x = x;
        this.y = y;
    }
}

public class TpmPublic(TpmAlgId nameAlg, ObjectAttr objectAttributes, byte[]? authPolicy, EccParms parameters, IPublicIdUnion unique)
{
    public TpmAlgId nameAlg = nameAlg;
    public ObjectAttr objectAttributes = objectAttributes;
    public byte[]? authPolicy = authPolicy;
    public EccParms parameters = parameters;
    public IPublicIdUnion unique = unique;
}

public interface ISignatureUnion;

public class SignatureEcdsa(TpmAlgId hash, byte[] signatureR, byte[] signatureS) : ISignatureUnion
{
    public TpmAlgId hash = hash;
    public byte[] signatureR = signatureR;
    public byte[] signatureS = signatureS;
}

public class PcrSelection(TpmAlgId hash, uint[] pcrs)
{
    public TpmAlgId hash = hash;

    public uint[] GetSelectedPcrs() => pcrs;
}

public class PcrValueCollection(PcrSelection[] selection, Tpm2bDigest[] values)
{
    public PcrSelection[] Selection { get; } = selection;

    public Tpm2bDigest[] Values { get; } = values;
}

public class NvPublic(TpmHandle nvIndex, TpmAlgId nameAlg, NvAttr attributes, byte[] authPolicy, ushort dataSize)
{
    public TpmHandle nvIndex = nvIndex;
    public TpmAlgId nameAlg = nameAlg;
    public NvAttr attributes = attributes;
    public byte[] authPolicy = authPolicy;
    public ushort dataSize = dataSize;
}

public class TpmException(TpmRc responseCode, string message) : Exception($"{responseCode}: {message}")
{
    public TpmRc RawResponse { get; } = responseCode;

    public string ErrorString => RawResponse.ToString();
}

public interface ICapabilitiesUnion;

public class TaggedProperty(Pt property, uint value)
{
    public Pt property = property;
    public uint value = value;
}

public class TaggedTpmPropertyArray(TaggedProperty[] tpmProperty) : ICapabilitiesUnion
{
    public TaggedProperty[] tpmProperty = tpmProperty;
}

public class AlgProperty(TpmAlgId alg)
{
    public TpmAlgId alg = alg;
}

public class AlgPropertyArray(AlgProperty[] algProperties) : ICapabilitiesUnion
{
    public AlgProperty[] algProperties = algProperties;
}

public class CcaArray(CcAttr[] commandAttributes) : ICapabilitiesUnion
{
    public CcAttr[] commandAttributes = commandAttributes;
}

public class PcrSelectionArray(PcrSelection[] pcrSelections) : ICapabilitiesUnion
{
    public PcrSelection[] pcrSelections = pcrSelections;
}

public class TaggedPcrSelect(PtPcr tag, byte[] pcrSelect)
{
    public PtPcr tag = tag;
    public byte[] pcrSelect = pcrSelect;
}

public class TaggedPcrPropertyArray(TaggedPcrSelect[] pcrProperty) : ICapabilitiesUnion
{
    public TaggedPcrSelect[] pcrProperty = pcrProperty;
}
