using System.Text;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.Helper;

/// <summary>
/// Hex dumps of byte arrays to the log, for the FPGA checks of this program. It lives here, not in the
/// helper library: a public Array class there would hide System.Array from every file that uses the
/// library's namespace.
/// </summary>
internal static class Array
{
    private const int BytesPerLine = 16;

    /// <summary>
    /// Logs the header and every byte of the data, 16 a line.
    /// </summary>
    internal static void Print(byte[] data, string header)
    {
        PrintLine(data, header, true, false, false, data.Length);
    }

    /// <summary>
    /// Logs the header and the first bytes of the data, 16 a line.
    /// </summary>
    /// <param name="data">the bytes</param>
    /// <param name="header">the line written before the bytes</param>
    /// <param name="withOffset">each line starts with the offset of its first byte</param>
    /// <param name="withText">each line ends with its bytes as ASCII text</param>
    /// <param name="asDecimal">the bytes are written as decimal numbers instead of hex</param>
    /// <param name="count">how many bytes are written, at most the data's length</param>
    internal static void PrintLine(byte[] data, string header, bool withOffset, bool withText, bool asDecimal, int count)
    {
        var builder = new StringBuilder(header);
        count = Math.Min(count, data.Length);
        for (var offset = 0; offset < count; offset += BytesPerLine)
        {
            var line = data.AsSpan(offset, Math.Min(BytesPerLine, count - offset));
            builder.AppendLine();
            if (withOffset)
            {
                builder.Append($"{offset:X4}: ");
            }

            foreach (var value in line)
            {
                builder.Append(asDecimal ? $"{value,3} " : $"{value:X2} ");
            }

            if (withText)
            {
                foreach (var value in line)
                {
                    builder.Append(value is >= 0x20 and < 0x7F ? (char)value : '.');
                }
            }
        }

        Log.Write(() => builder.ToString());
    }
}
