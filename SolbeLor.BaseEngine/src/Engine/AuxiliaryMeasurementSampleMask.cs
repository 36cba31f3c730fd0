using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.ResourceLibrary;
using System;

namespace SolbeLor.BaseEngine.Engine
{
    /// <summary>
    /// Decodes the fixed 64-byte auxiliary packet. Values are big-endian: words at bytes 0, 2, 4
    /// and 6, and a 64-bit value at bytes 8 to 15.
    /// </summary>
    internal class AuxiliaryMeasurementSampleMask
    {
        #region Fields
        private readonly byte[] samples;
        private readonly int packagelength = 64;
        private static readonly uint GroundLoopIndexChannel1 = 0;
        private static readonly uint GroundLoopIndexChannel2 = 2;
        private static readonly uint AdcVoltageInIndex = 4;
        private static readonly uint MaxCommandFiFoIndex = 6;
        private static readonly uint MaxAdcFiFoIndex = 8;
        #endregion

        #region Calculations

        #region Public
        /// <summary>
        /// Calculate ground loop impedance from ADC Raw Data
        /// </summary>
        /// <param name="adcValue">16Bit unsigned Integer from GroundLoopChannel1 and 2</param>
        /// <param name="groundLoop">output ground loop impedance in mΩ</param>
        /// <returns>true if calculation succeeded, otherwise false (if value is not in range of 0...1023)</returns>
        public static bool TryCalculateGroundLoopResistance(ushort adcValue, out double groundLoop)
        {
            groundLoop = double.NaN;

            // Values above 1023 are rejected. That is the 10-bit ADC range.
            if (!(adcValue <= 1023))
            {
                return false;
            }

            // For example, adcValue 512 gives 512 / (69632 - 3584) * 300, about 2.33.
            groundLoop = adcValue / (69632.0 - 7 * adcValue) * 300;

            return true;
        }

        /// <summary>
        /// Calculate 15V feeding device voltage from 10Bit ADC Raw Data
        /// </summary>
        /// <param name="adcValue">10Bit unsigned Integer from AdcVoltageIn</param>
        /// <param name="supplyVoltage">output calculated voltage in V</param>
        /// <returns>true if calculation succeeded, false if not</returns>
        public static bool TryCalculateSupplyVoltage(ushort adcValue, out double supplyVoltage)
        {
            // The scale makes 1023 come to about 32.468 V, just under the limit. So 1024 (32.5 V)
            // and above fail.
            supplyVoltage = 0.03173828125*adcValue;
            if (supplyVoltage>32.47)
            {
                supplyVoltage = double.NaN;
                return false;
            }

            return true;
        }
        #endregion

        #region Private
        /// <summary>
        /// Checks if the internal byte array is large enough to generate a result
        /// </summary>
        private void CheckState()
        {
            // Besides the 64-byte length check in the constructor, reads also require
            // CommonDefinitions.MeasurementBlockSize bytes.
            if (samples == null || samples.Length < CommonDefinitions.MeasurementBlockSize)
            {
                throw new InvalidOperationException(string.Format(Common.ObjectNotFullyInitialized, typeof(MeasurementSamplesMask)));
            }
        }

        private byte GetValueAt(uint index)
        {
            CheckState();
            return samples[index];
        }

        private ushort GetWordAt(uint startIndex)
        {
            CheckState();
            // Big-endian: bytes 0x01 then 0x02 give 258.
            return (ushort)((GetValueAt(startIndex) << 8) + GetValueAt(startIndex + 1));
        }

        private long GetDWordAt(uint startIndex)
        {
            CheckState();
            long result = 0;
            var shift = 7 * 8;
            // Eight bytes, most significant first. The top byte is shifted by 56, so it can make
            // the result negative.
            for (var i = startIndex; i < startIndex + 8; i++)
            {
                result += (long)GetValueAt(i) << shift;
                shift -= 8;
            }
            return result;
        }
        #endregion
        #endregion

        #region Properties
        public ushort AdcGroundLoop1 => GetWordAt(GroundLoopIndexChannel1);

        public ushort AdcGroundLoop2 => GetWordAt(GroundLoopIndexChannel2);

        public ushort AdcVoltageIn => GetWordAt(AdcVoltageInIndex);

        public ushort MaxCommandFiFo => GetWordAt(MaxCommandFiFoIndex);

        public long MaxAdcFiFo => GetDWordAt(MaxAdcFiFoIndex);
        #endregion

        #region Constructors
        public AuxiliaryMeasurementSampleMask(byte[] samples)
        {
            // Only exact 64-byte packets are accepted, which keeps every fixed index up to 15 in
            // range.
            if (samples == null || samples.Length != packagelength)
            {
                throw new ArgumentException(Exceptions.InvalidSamplesLength);
            }
            this.samples = samples;
        }
        #endregion

    }
}
