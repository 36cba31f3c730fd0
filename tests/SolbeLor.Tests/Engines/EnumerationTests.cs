using SolbeLor.Bode100.Engine;
using SolbeLor.DemoDevice;
using SolbeLor.LibUsbDevice;
using Xunit;

namespace SolbeLor.Tests.Engines;

public class EnumerationTests
{
    [Fact]
    public void EnumerationWithNoDevicePresentFindsNone()
    {
        // The Bode 100 revision 1 is looked for through libusb, the demo devices in their folder.
        Assert.Empty(Bode100R1Engine<Bode100R1Device>.ConnectedDevices);
        Assert.Empty(new DemoDeviceManager().QueryAvailableDevices());
    }
}
