/*
 * Keeps the power LED color, blink times and channel brightness values, and maps them to and from
 * a fixed 10-byte block. SetLedCommand and GetStatusCommand embed this block in their frames.
 */
using System;
using System.Drawing;

namespace SolbeLor.EmbeddedDevice.Data;

public class LedData
{
    /// <summary>
    /// Size of the block; both methods below use the same byte order.
    /// </summary>
    internal static readonly int Length = 10;

    public Color PowerLedColor { get; set; } = Color.Green;
    public byte Brightness50OhmCh1 { get; set; } = 0xFF;
    public byte Brightness1MCh1 { get; set; } = 0xFF;
    public byte Brightness50OhmCh2 { get; set; } = 0xFF;
    public byte Brightness1MCh2 { get; set; } = 0xFF;
    public byte BrightnessSourceOn { get; set; } = 0xFF;
    public byte PowerLedOnTime { get; set; } = 0xFF;
    public byte PowerLedOffTime { get; set; }

    /// <summary>
    /// Needs exactly Length bytes; the color is rebuilt from bytes 2 to 4 with full alpha.
    /// </summary>
    public void ParseBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length != Length)
            throw new ArgumentOutOfRangeException(nameof(data));
        PowerLedOnTime = data[0];
        PowerLedOffTime = data[1];
        PowerLedColor = Color.FromArgb(data[2], data[3], data[4]);
        BrightnessSourceOn = data[5];
        Brightness50OhmCh1 = data[6];
        Brightness1MCh1 = data[7];
        Brightness50OhmCh2 = data[8];
        Brightness1MCh2 = data[9];
    }

    /// <summary>
    /// Longer buffers are allowed; only the first 10 bytes are written, and the color's alpha is
    /// dropped.
    /// </summary>
    internal void WriteRawData(Span<byte> buffer)
    {
        if (buffer.Length < Length)
            throw new ArgumentOutOfRangeException(nameof(buffer));
        buffer[0] = PowerLedOnTime;
        buffer[1] = PowerLedOffTime;
        buffer[2] = PowerLedColor.R;
        buffer[3] = PowerLedColor.G;
        buffer[4] = PowerLedColor.B;
        buffer[5] = BrightnessSourceOn;
        buffer[6] = Brightness50OhmCh1;
        buffer[7] = Brightness1MCh1;
        buffer[8] = Brightness50OhmCh2;
        buffer[9] = Brightness1MCh2;
    }
}
