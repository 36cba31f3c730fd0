/*
 * Holds the two 16-bit offsets that SetSourceOffsetCommand packs after its type byte.
 */
namespace SolbeLor.EmbeddedDevice.Data;

public class SourceOffsetData
{
    internal const int DataLength = 4;

    public ushort Offset2 { get; set; }
    public ushort Offset3 { get; set; }
}
