namespace SolbeLor.Tools.Common.Devices
{
    /// <summary>
    /// Type of a device. The values of the instruments are their USB product ids (engines cast the
    /// product id of an arriving device to this type). Names that mean the same device share one value;
    /// ToString gives the first one (calibration files, announcements, SCPI), while every name is
    /// parsed back. A name added to a value can take over ToString's choice: check every value.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,
        None = Unknown,
        NotSpecified = Unknown,

        /// <summary>A device that was found but cannot be used.</summary>
        NotSupported = -1,

        /// <summary>Frequency response analyzer (FTDI).</summary>
        FRAnalyzer = 15,
        FrAnalyzer = FRAnalyzer,
        FraNeo = FRAnalyzer,

        /// <summary>Bode 100 revision 2 (FTDI).</summary>
        Bode100R2 = 16,
        Bode101 = Bode100R2,
        Vna = Bode100R2,

        /// <summary>Bode 100 revision 1 (libusb).</summary>
        Bode100R1 = 19,
        Bode100R = Bode100R1,
        Receiver = Bode100R1,

        /// <summary>Bode 500, the board's own instrument.</summary>
        Bode500 = 23,
        Bode500R1 = Bode500,

        /// <summary>The simulated Bode 100 of the demo devices.</summary>
        Bode100 = 53264,
        Demo = Bode100,
        DemoDevice = Bode100,
        Bode100Demo = Bode100,

        // Platforms and instruments that are no USB device of this family.
        Bode100I7200 = 1001,
        Bode100Bmp = 1002,
        Bode500_I7200_A8 = 1003,
        ZNB = 2001,
        ZNRetro = 2002,
        HMB2 = 2003,
        HSM2 = 2004,
        HSM2B = 2005,
        A2600 = 2006,
        A2600XL = 2007,
    }

    public static class DeviceDefinitions
    {
        /// <summary>
        /// Marker used as (part of) the serial number of a device whose serial number cannot be read.
        /// </summary>
        public const string DeviceWithUnknownSerialNumber = "DeviceWithUnknownSerialNumber";
    }
}
