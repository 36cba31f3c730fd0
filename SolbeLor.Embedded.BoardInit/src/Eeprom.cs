/*
 * Reads a fixed 47-byte record from an I2C EEPROM on bus 0 and logs the CPU module's serial
 * number, build date, revision, EEPROM version, part number and assembly code. The record is read
 * in one block, checked against a two-byte magic value and then sliced at the fixed offsets
 * declared below. Text fields hold one character per byte and are turned back into strings through
 * HexToAscii.
 */
using System.Device.I2c;
using SolbeLor.Embedded.Helper.Properties;
using SolbeLor.Tools.Common.Logging;

namespace SolbeLor.Embedded.BoardInit;

/// <summary>
/// Static class for reading basic information from the eeprom of the CPU module (aka som = System-on-module) incl. serial number.
/// </summary>
internal static class Eeprom
{
    /// <summary>
    /// The offsets index into the 47-byte buffer: part number covers bytes 2 to 4, assembly 5 to
    /// 14, date 15 to 23 and serial 24 to 29. The highest byte read is 31, so the rest of the
    /// buffer is not used.
    /// </summary>
    private const int overallSize = 47;
    private const int magicOffset = 0;
    private const int partNumberOffset = 2;
    private const int assemblyOffset = 5;
    private const int yearOffset = 15;
    private const int monthOffset = 19;
    private const int dayOffset = 22;
    private const int serialNoOffset = 24;
    private const int serialNoSize = 6;
    private const int somRevisionOffset = 30;
    private const int eepromVersion0Offset = 31;
    private const string SomPartNumber = "VSM-DT8MM-";

    private static ushort magicNumber = 0x384D;

    /// <summary>
    /// Helper function to read important information from the SOM (System on module).
    /// May vary from device to device.
    /// </summary>
    internal static void ReadSomInfo()
    {
        I2cConnectionSettings settings = new(busId: 0, deviceAddress: 0x52);
        I2cDevice s_dev = I2cDevice.Create(settings);

        // Writing 0x00 before the read sets the read position to the first byte, so the block
        // returned starts at offset 0.
        s_dev.WriteByte(0x00);
        byte[] eepromContent = new byte[overallSize];

        s_dev.Read(eepromContent);
        // The first two bytes are combined big-endian; e.g. bytes 0x12 and 0x34 give 0x1234.
        UInt16 morc = (UInt16)((eepromContent[magicOffset] << 8) | (eepromContent[magicOffset + 1]));

        // Any other value stops here after an error line, so no module data is logged for content
        // without the magic value.
        if (morc != magicNumber)
        {
            Log.Write(() => Resources.BoardInfo_SomEepromError, LogLevel.Error);
            return;
        }

        string serialNumber = string.Empty;
        // Six bytes become lowercase hex pairs joined by colons, e.g. 0x00, 0x1a, 0xff and so on
        // give "00:1a:ff:...". No colon is added after the last byte.
        for (int i = serialNoOffset; i < serialNoOffset + serialNoSize; i++)
        {
            serialNumber += $"{eepromContent[i]:x2}";
            if (i < (serialNoOffset + serialNoSize) - 1)
            {
                serialNumber += ":";
            }
        }

        // Year, month, day, part number and assembly store one character per byte. Each byte is
        // printed as two hex digits, and HexToAscii turns each pair back into a char, e.g. 0x41
        // 0x42 gives "AB".
        string year = HexToAscii($"{eepromContent[yearOffset + 0]:x2}{eepromContent[yearOffset + 1]:x2}{eepromContent[yearOffset + 2]:x2}{eepromContent[yearOffset + 3]:x2}");
        string month = HexToAscii($"{eepromContent[monthOffset + 0]:x2}{eepromContent[monthOffset + 1]:x2}{eepromContent[monthOffset + 2]:x2}");
        string day = HexToAscii($"{eepromContent[dayOffset + 0]:x2}{eepromContent[dayOffset + 1]:x2}");
        byte eepromVersion = eepromContent[eepromVersion0Offset];
        byte somRevision = eepromContent[somRevisionOffset];
        string partNumber = SomPartNumber + HexToAscii($"{eepromContent[partNumberOffset + 0]:x2}{eepromContent[partNumberOffset + 1]:x2}{eepromContent[partNumberOffset + 2]:x2}");

        string assembly = "AS" + HexToAscii(
            $"{eepromContent[assemblyOffset + 0]:x2}{eepromContent[assemblyOffset + 1]:x2}{eepromContent[assemblyOffset + 2]:x2}{eepromContent[assemblyOffset + 3]:x2}{eepromContent[assemblyOffset + 4]:x2}"
            + $"{eepromContent[assemblyOffset + 5]:x2}{eepromContent[assemblyOffset + 6]:x2}{eepromContent[assemblyOffset + 7]:x2}{eepromContent[assemblyOffset + 8]:x2}{eepromContent[assemblyOffset + 9]:x2}");

        Log.Write(() => $"{string.Format(Resources.BoardInfo_SomSerialnumber, serialNumber)}");
        Log.Write(() => $"{string.Format(Resources.BoardInfo_SomBuildDate, year, month, day)}");
        Log.Write(() => $"{string.Format(Resources.BoardInfo_SomRevision, somRevision)}");
        Log.Write(() => $"{string.Format(Resources.BoardInfo_SomEepromVersion, eepromVersion)}");
        Log.Write(() => $"{string.Format(Resources.BoardInfo_SomPartNumber, partNumber)}");
        Log.Write(() => $"{string.Format(Resources.BoardInfo_SomAssembly, assembly)}");
    }

    /// <summary>
    /// Converts each two-digit hex pair to the char with that code. The input needs an even length,
    /// since Substring(i, 2) on a lone trailing digit throws; every caller here passes whole byte
    /// pairs.
    /// </summary>
    private static string HexToAscii(string hex)
    {
        string ascii = string.Empty;

        for (int i = 0; i < hex.Length; i += 2)
        {
            string hs = hex.Substring(i, 2);
            char ch = (char)Convert.ToInt32(hs, 16);
            ascii += ch;
        }

        return ascii;
    }
}
