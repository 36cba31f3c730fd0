/*
 * Named values passed as integers or bytes to the native ftdi_* calls for line settings, flow
 * control, bit modes, chip identification and EEPROM fields. The numeric values are exactly what
 * the calls receive, so changing one changes what is sent.
 */
namespace SolbeLor.FtdiDevice.LibFtdiWrapper;

/// <summary>
/// Each value equals its number of data bits and is cast to int for the line-property call.
/// </summary>
public enum FtdiBitsType
{
    BITS_7 = 7,
    BITS_8 = 8
}

public enum FtdiBreakType
{
    BREAK_OFF = 0,
    BREAK_ON = 1
}

/// <summary>
/// Each mode sits in the high byte, so the shifts give 0x100, 0x200 and 0x400. The wrapper casts
/// the chosen member to int unchanged.
/// </summary>
public enum FtdiFlowControlMode
{
    SIO_DISABLE_FLOW_CTRL   = 0x0,
    SIO_RTS_CTS_HS          = 0x1 << 8,
    SIO_DTR_DSR_HS          = 0x2 << 8,
    SIO_XON_XOFF_HS         = 0x4 << 8
}

public enum FtdiModuleDetachMode
{
    AUTO_DETACH_SIO_MODULE = 0,
    DONT_DETACH_SIO_MODULE = 1
}

public enum FtdiParityType
{
    NONE = 0,
    ODD = 1,
    EVEN = 2,
    MARK = 3,
    SPACE = 4
}

public enum FtdiStopBitsType
{
    STOP_BIT_1 = 0,
    STOP_BIT_15 = 1,
    STOP_BIT_2 = 2
}

/// <summary>
/// GetDeviceInfo reads this from the context's Type field.
/// </summary>
public enum FtdiChipType : uint
{
    TYPE_AM = 0x0,
    TYPE_BM = 0x1,
    TYPE_2232C = 0x2,
    TYPE_R = 0x3,
    TYPE_2232H = 0x4,
    TYPE_4232H = 0x5,
    TYPE_232H = 0x6,
    TYPE_230X = 0x7
}

/// <summary>
/// Members have no explicit values, so they number from 0 in declaration order: VENDOR_ID is 0,
/// CHIP_SIZE is 43 and CHIP_TYPE is 44. Inserting or reordering members shifts the IDs passed to
/// the EEPROM get and set calls.
/// </summary>
public enum FtdiEEPROMValue
{
    VENDOR_ID,
    PRODUCT_ID,
    SELF_POWERED,
    REMOTE_WAKEUP,
    IS_NOT_PNP,
    SUSPEND_DBUS7,
    IN_IS_ISOCHRONOUS,
    OUT_IS_ISOCHRONOUS,
    SUSPEND_PULL_DOWNS,
    USE_SERIAL,
    USB_VERSION,
    USE_USB_VERSION,
    MAX_POWER,
    CHANNEL_A_TYPE,
    CHANNEL_B_TYPE,
    CHANNEL_A_DRIVER,
    CHANNEL_B_DRIVER,
    CBUS_FUNCTION_0,
    CBUS_FUNCTION_1,
    CBUS_FUNCTION_2,
    CBUS_FUNCTION_3,
    CBUS_FUNCTION_4,
    CBUS_FUNCTION_5,
    CBUS_FUNCTION_6,
    CBUS_FUNCTION_7,
    CBUS_FUNCTION_8,
    CBUS_FUNCTION_9,
    HIGH_CURRENT,
    HIGH_CURRENT_A,
    HIGH_CURRENT_B,
    INVERT,
    GROUP0_DRIVE,
    GROUP0_SCHMITT,
    GROUP0_SLEW,
    GROUP1_DRIVE,
    GROUP1_SCHMITT,
    GROUP1_SLEW,
    GROUP2_DRIVE,
    GROUP2_SCHMITT,
    GROUP2_SLEW,
    GROUP3_DRIVE,
    GROUP3_SCHMITT,
    GROUP3_SLEW,
    CHIP_SIZE,
    CHIP_TYPE,
    POWER_SAVE,
    CLOCK_POLARITY,
    DATA_ORDER,
    FLOW_CONTROL,
    CHANNEL_C_DRIVER,
    CHANNEL_D_DRIVER,
    CHANNEL_A_RS485,
    CHANNEL_B_RS485,
    CHANNEL_C_RS485,
    CHANNEL_D_RS485,
    RELEASE_NUMBER,
    EXTERNAL_OSCILLATOR
};

/// <summary>
/// Each non-zero mode is a single bit. The byte goes to the bit-mode call together with a separate
/// pin mask.
/// </summary>
public enum FtdiBitMode : byte
{
    FT_BIT_MODE_RESET       = 0x00,
    FT_BIT_MODE_ASYNC_BITBANG = 0x01,
    FT_BIT_MODE_MPSSE       = 0x02,
    FT_BIT_MODE_SYNC_BITBANG= 0x04,
    FT_BIT_MODE_MCU_HOST    = 0x08,
    FT_BIT_MODE_FAST_SERIAL = 0x10,
    FT_BIT_MODE_CBUS_BITBANG= 0x20,
    FT_BIT_MODE_SYNC_FIFO   = 0x40
}
