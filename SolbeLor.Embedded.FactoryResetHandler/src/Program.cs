/*
 * Polls a GPIO input pin every 500 ms and, once it has read High without a break for the
 * configured reset duration, waits for it to go Low, resets settings and reboots the device.
 */
using System.Threading;
using SolbeLor.BaseCommon;
using System.Device.Gpio;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.Helper.Configuration;
using SolbeLor.EmbeddedDevice.Helper;

namespace SolbeLor.Embedded.FactoryResetHandler
{
    public static class Program
    {
        public static void Main()
        {
            EmbeddedGpioController gpioController = new();
            using EmbeddedGpioPin rebootButton = gpioController.LogAndOpenPin(4, 11, PinMode.Input, "RealRestPin");
            const int sleepPerMs = 500;
            int counter = CommonBodeDefinitions.FactoryResetAfterMSeconds;

            while (true)
            {
                Thread.Sleep(sleepPerMs);
                if (rebootButton.Value == PinValue.High)
                {
                    // Only an unbroken run of High reads lowers the counter; with a 3000 ms
                    // setting, six consecutive High polls reach zero.
                    counter -= sleepPerMs;
                }
                else
                {
                    // Any Low read restarts the countdown from the full duration.
                    counter = CommonBodeDefinitions.FactoryResetAfterMSeconds;
                }

                if (counter <= 0)
                {
                    // Holds the reset until the pin reads Low again, checking every 10 ms.
                    while (rebootButton.Value == PinValue.High)
                    {
                        Thread.Sleep(10);
                    }

                    SettingsFactoryReset.Execute();
                    RebootDevice.Execute();
                }
            }
        }
    }
}
