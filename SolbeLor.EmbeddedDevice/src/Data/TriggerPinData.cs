using System;

namespace SolbeLor.EmbeddedDevice.Data
{
    /// <summary>
    /// Represents the configuration of an output pin of the trigger
    /// </summary>
    public class TriggerPinData
    {
        /// <summary>
        /// The pulse generator counts at this clock. Frequencies are stored as counts of it.
        /// </summary>
        const uint FpgaFrequency = 100_000_000;

        /// <summary>
        /// Default constructor
        /// </summary>
        public TriggerPinData()
        {
        }

        /// <summary>
        /// Creates a new trigger pin data instance with the given frequency and duty cycle
        /// </summary>
        /// <param name="frequency">The frequency of the trigger pulse in Hz</param>
        /// <param name="dutyCycle">The duty cycle of the trigger pulse in %</param>
        /// <exception cref="ArgumentException">Thrown if frequency or duty cycle arguments are out of the valid range</exception>
        public TriggerPinData(uint frequency, uint dutyCycle)
        {
            SetFrequencyAndDutyCycle(frequency, dutyCycle);
        }

        /// <summary>
        /// Sets the new frequency and duty cycle of the trigger pulse to be generated
        /// </summary>
        /// <param name="frequency">The frequency of the trigger pulse in Hz</param>
        /// <param name="dutyCycle">The duty cycle of the trigger pulse in %</param>
        /// <exception cref="ArgumentException">Thrown if frequency or duty cycle arguments are out of the valid range</exception>
        public void SetFrequencyAndDutyCycle(uint frequency, uint dutyCycle)
        {
            // A frequency of 0 is allowed and yields a period of 0, which both getters report as
            // 0.
            if (frequency > FpgaFrequency)
            {
                throw new ArgumentException($"{nameof(frequency)} must be below {FpgaFrequency}!");
            }
            if (dutyCycle > 100)
            {
                throw new ArgumentException("dutyCycle must be a value between 0 and 100!");
            }
            // Example: 1 MHz gives 100_000_000 / 1_000_000 = 100 counts. A frequency that does not
            // divide evenly is truncated, so 3 Hz becomes 33_333_333 counts.
            CountPeriod = frequency > 0 ? FpgaFrequency / frequency : 0;
            // CountOn holds the part of the period outside the duty cycle. The ulong cast keeps
            // period * 100 from overflowing uint. Example: 100 counts at 25 % gives 75.
            CountOn = (uint)((ulong)CountPeriod * (100 - dutyCycle) / 100);
        }

        /// <summary>
        /// Returns the frequency of the trigger pulse in Hz
        /// </summary>
        public uint Frequency
        {
            get
            {
                if (CountPeriod == 0)
                {
                    return 0;
                }

                return FpgaFrequency / CountPeriod;
            }
        }

        /// <summary>
        /// Returns the duty cycle of the trigger pulse in %
        /// </summary>
        public uint DutyCycle
        {
            get
            {
                if (CountPeriod == 0)
                {
                    return 0;
                }
                // This rounds CountOn * 100 / CountPeriod to the nearest percent. With 100 counts
                // and CountOn 75 it returns 100 - 75 = 25.
                return 100 - (uint)((((ulong)CountOn * 100) + CountPeriod / 2) / CountPeriod);
            }
        }

        /// <summary>
        /// The trigger state command sets these counts directly from device responses.
        /// </summary>
        internal uint CountPeriod { get; set; }
        internal uint CountOn { get; set; }
    }
}
