using System;

namespace SolbeLor.Bode100.MidLayer
{
    /// <inheritdoc />
    internal class Bode100R2DemoDeviceCalibration : Bode100R2DeviceCalibration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Bode100R2DemoDeviceCalibration"/> class.
        /// </summary>
        /// <param name="flash">A flash memory image containing all hardware calibration data.</param>
        /// <param name="serialNumber">The serial number of the demo device.</param>
        public Bode100R2DemoDeviceCalibration(ReadOnlySpan<byte> flash, string serialNumber)
            : base(flash)
        {
            // Overrides whatever serial number the base constructor read from the flash image, so
            // the demo device reports the given one.
            SerialNumber = serialNumber;
        }
    }
}
