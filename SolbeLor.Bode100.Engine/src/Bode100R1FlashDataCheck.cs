namespace SolbeLor.Bode100.Engine
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using SolbeLor.BaseCommon;
    using SolbeLor.BaseCommon.ResourceLibrary;

    /// <summary>
    /// Validates a 2048-byte calibration block: the CRC-16 must match the stored value and the
    /// hardware revision byte must be supported.
    /// </summary>
    internal class Bode100R1FlashDataCheck : FlashDataCheckBase
    {
        /// <summary>
        /// Gets the size of the flash memory.
        /// </summary>
        public override int FlashMemorySize => 2048;

        /// <summary>
        /// Checks the flash data.
        /// </summary>
        /// <param name="flash">The flash data to be checked.</param>
        /// <returns>
        /// True if the flash data is valid; otherwise, false.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when the provided flash data is too small.
        /// </exception>
        [ExcludeFromCodeCoverage]
        public override bool CheckFlashData(ReadOnlySpan<byte> flash)
        {
            // At least FlashMemorySize bytes are required. For example, a length of 2047 throws
            // and a length of 2048 passes. Bytes beyond 2048 are ignored.
            if (flash.Length <= FlashMemorySize - 1)
            {
                throw new ArgumentOutOfRangeException(Exceptions.FlashByteArrayToSmall);
            }

            var controlValue = CalculateControlValue(flash, 0);
            // The checksum is stored little-endian in the last two bytes. For example, 0x34 at
            // 2046 and 0x12 at 2047 give 0x1234.
            var flashControlValue = (flash[FlashMemorySize - 1] << 8) + flash[FlashMemorySize - 2];

            // crc value check
            if (controlValue == flashControlValue)
            {
                // hw revision check
                var hwRevision = flash[10];
                // Only revisions 16 and 17 are accepted.
                return hwRevision > 15 && hwRevision < 18;
            }

            return false;
        }

        protected override int CalculateControlValue(ReadOnlySpan<byte> buffer, int lengthToCheck)
        {
            // lengthToCheck is ignored, because the CRC always covers a fixed range.
            return CalculateCrc16(buffer);
        }

        private static ushort CalculateCrc16(ReadOnlySpan<byte> flash)
        {
            var P = 0x1021;
            var initValue = 0xFFFF;

            var regSize = 16;
            var topBitValue = (UInt64)1 << (regSize - 1);
            // Builds the 16-bit mask 0xFFFF: 0x7FFF shifted left once is 0xFFFE, and OR 1 gives
            // 0xFFFF.
            var k = (((UInt64)1 << (regSize - 1)) - 1) << 1 | 1;
            var r = (UInt64)initValue;
            var P64 = (UInt64)P;

            // Covers bytes 1 to 2045. Byte 0 and the two stored checksum bytes are excluded.
            for (var j = 1; j < 2046; j = j + 1)
            {
                var Tmp = (UInt64)flash[j];
                for (var i = (UInt64)0x80; i > 0; i = i >> 1)
                {
                    var topBit = r & topBitValue;
                    r = (r << 1);
                    // Each data bit, taken most significant first, is XORed into the outgoing top
                    // bit. This makes it a bitwise CRC with polynomial 0x1021 and initial value
                    // 0xFFFF.
                    if ((Tmp & i) > 0)
                    {
                        topBit ^= topBitValue;
                    }

                    if (topBit > 0)
                    {
                        r ^= P64;
                    }
                }
            }

            // r is never masked inside the loop, so bits above 16 pile up there. Masking here
            // keeps only the 16-bit register.
            r = r & k;
            var controlValue = (ushort)r;
            return controlValue;
        }
    }
}
