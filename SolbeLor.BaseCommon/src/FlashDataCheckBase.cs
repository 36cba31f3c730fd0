using SolbeLor.BaseCommon.ResourceLibrary;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static System.Math;

namespace SolbeLor.BaseCommon;


/// <summary>
/// <see cref="FlashDataCheckBase"/> is a basic flash data check class. It defines the memory size and CRC16 calculation function.
/// 1024 Bytes with a 16 Bit CRC in the last 2 Bytes (lengthToCheck = 1021 Bytes, initial value = 0)
/// </summary>
internal abstract class FlashDataCheckBase
{
    private const int Crc16Mask = 0xA001;
    public virtual int FlashMemorySize => 1024;

    /// <summary>
    /// Only the first FlashMemorySize bytes are read; a longer span is accepted.
    /// </summary>
    public virtual bool CheckFlashData(ReadOnlySpan<byte> flash)
    {
        if (flash.Length < FlashMemorySize)
        {
            throw new ArgumentOutOfRangeException(Exceptions.FlashByteArrayToSmall);
        }

        // Erased flash, where every byte is 0xFF, is reported invalid without computing a CRC.
        bool isFlashClean = flash.ToArray().All((f) => f.Equals(255));

        if (isFlashClean)
        {
            return false;
        }

        // The CRC covers bytes 0 to FlashMemorySize-4 (1021 of 1024). Byte FlashMemorySize-3 is in
        // neither the CRC nor the stored value, which sits low byte first in the last two bytes.
        int crcCalculated = CalculateControlValue(flash, FlashMemorySize - 3);
        int crcStored = (flash[FlashMemorySize - 1] << 8) + flash[FlashMemorySize - 2];
        return crcCalculated == crcStored;
    }

    /// <summary>
    /// Overwrite last 2 bytes memory with checksum
    /// </summary>
    public void ApplyCheckSum(byte[] flash)
    {
        // The array length, not FlashMemorySize, sets the layout: CRC over length-3 bytes, high
        // byte last, low byte second to last.
        int crcCalculated = CalculateControlValue(flash, flash.Length - 3);

        byte checkLeft = (byte)(crcCalculated >> 8);
        byte checkright = (byte)crcCalculated;

        flash[^1] = checkLeft;
        flash[^2] = checkright;
    }

    /// <summary>
    /// Overwrite last 2 bytes memory with checksum
    /// Returns control value
    /// </summary>
    public int ApplyCheckSum(ObservableCollection<MemoryValue> flash)
    {
        // The CRC is computed over the contents in address order.
        List<MemoryValue> orderedFlash = flash.OrderBy(o => o.Address).ToList();
        byte[] asByteArray = orderedFlash.Select(s => s.Content).ToArray();

        int crcCalculated = CalculateControlValue(asByteArray, asByteArray.Length - 3);

        byte checkLeft = (byte)(crcCalculated >> 8);
        byte checkright = (byte)crcCalculated;

        orderedFlash[^1].Content = checkLeft;
        orderedFlash[^2].Content = checkright;

        return crcCalculated;
    }

    protected virtual int CalculateControlValue(ReadOnlySpan<byte> buffer, int lengthToCheck)
    {
        int crc = 0;
        for (int i = 0; i < lengthToCheck; i++)
        {
            crc = Crc16(crc, buffer[i], Crc16Mask);
        }
        // Keeps the result within 16 bits.
        crc &= 0xffff;
        return crc;
    }

    /// <summary>
    /// Reflected CRC-16 with polynomial 0xA001, taking each byte least significant bit first;
    /// CalculateControlValue starts it at 0.
    /// </summary>
    private static int Crc16(int crc, int data, int crc8Poly)
    {
        for(int i = 0; i < 8; i++)
        {
            crc = ((crc ^ data) & 0x01) == 1 ? (crc >> 1) ^ crc8Poly : crc >> 1;
            data >>= 1;
        }
        return crc;
    }
}
