using SolbeLor.Tools.Common.Devices;

namespace SolbeLor.FtdiDevice;

/// <summary>
/// The Bode 100 revision 2 on its FTDI chip.
/// </summary>
internal sealed class Bode100R2Device : FtdiUsbDevice<Bode100R2Device>
{
    public override DeviceType DeviceType => DeviceType.Bode100R2;

    public override uint ProductId => 16;
}

/// <summary>
/// The FRAnalyzer on its FTDI chip.
/// </summary>
internal sealed class FRAnalyzerDevice : FtdiUsbDevice<FRAnalyzerDevice>
{
    public override DeviceType DeviceType => DeviceType.FRAnalyzer;

    public override uint ProductId => 15;
}
