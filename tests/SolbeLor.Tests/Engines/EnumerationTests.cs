using SolbeLor.Bode100.Engine;
using SolbeLor.LibUsbDevice;
using Xunit;

namespace SolbeLor.Tests.Engines;

public class EnumerationTests
{
    [Fact]
    public void Bode100R1EnumerationWithNoDevicePresentFindsNone()
    {
        Assert.Empty(Bode100R1Engine<Bode100R1Device>.ConnectedDevices);
    }
}
