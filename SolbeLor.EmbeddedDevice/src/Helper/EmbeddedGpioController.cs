/*
 * Opens GPIO pins through libgpiod and keeps each one cached by its (bank, pin) pair. It creates
 * at most one driver and one controller per chip, and a pin's chip is its bank number minus one.
 * Each pin gets a reference back to this object so that it can remove itself from the cache when
 * disposed. Disposal frees the pins first, then the controllers, then the drivers.
 */
using SolbeLor.Tools.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Device.Gpio;
using System.Device.Gpio.Drivers;

namespace SolbeLor.EmbeddedDevice.Helper
{
    public class EmbeddedGpioController : IDisposable
    {
        /// <summary>
        /// Drivers and controllers are keyed by chip id, which is gpioBank - 1, and not by bank
        /// number.
        /// </summary>
        private readonly ConcurrentDictionary<int, LibGpiodDriver> openDrivers = new ConcurrentDictionary<int, LibGpiodDriver>();
        private readonly ConcurrentDictionary<int, GpioController> openControllers = new ConcurrentDictionary<int, GpioController>();
        /// <summary>
        /// This is internal so that EmbeddedGpioPin.Dispose can remove its own entry.
        /// </summary>
        internal ConcurrentDictionary<(int GpioBank, int PinId), EmbeddedGpioPin> OpenPins { get; } = new ConcurrentDictionary<(int GpioBank, int PinId), EmbeddedGpioPin>();

        /// <summary>
        /// The finalizer path disposes only the cached pins; controllers and drivers are freed only
        /// by an explicit Dispose.
        /// </summary>
        ~EmbeddedGpioController()
        {
            Dispose(false);
        }

        public EmbeddedGpioPin LogAndOpenPin(int gpioBank, int ioPin, PinMode mode, string name)
        {
            // Output pins are returned without a read; every other mode logs the pin's current
            // value when it is opened.
            if (mode == PinMode.Output)
            {
                return OpenPin(gpioBank, ioPin, mode);
            }
            EmbeddedGpioPin pin = OpenPin(gpioBank, ioPin, mode);
            Log.Write(() => $"GPIO{gpioBank}.{ioPin} - {name}: {pin.Value}", "Hardware", LogLevel.Debug);
            return pin;
        }

        public EmbeddedGpioPin OpenPin(int gpioBank, int ioPin, PinMode mode)
        {
            // If the pin is already cached it is returned as it is, and the mode passed here is
            // ignored.
            return OpenPins.GetOrAdd((GpioBank: gpioBank, PinId: ioPin), ((int GpioBank, int PinId) e) =>
                                                                         {
                                                                             // Banks count from 1 and chips from 0, so bank 1 pin
                                                                             // 17 uses chip 0.
                                                                             int chipId = gpioBank - 1;
                                                                             LibGpiodDriver driver = openDrivers.GetOrAdd(chipId, (_) =>
                                                                                                                                  new LibGpiodDriver(chipId));
                                                                             GpioController controller = openControllers.GetOrAdd(chipId, (_) =>
                                                                                                                                  new GpioController(driver));
                                                                             EmbeddedGpioPin gpioPin = new EmbeddedGpioPin(gpioBank, ioPin, mode, controller, this);
                                                                             return gpioPin;
                                                                         });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); //to tell the garbage collector that we have everything disposed of already (we did so by calling Dispose(bool disposing))
        }

        protected virtual void Dispose(bool disposing)
        {
            // Disposing a pin removes it from OpenPins while this loop runs; ConcurrentDictionary
            // allows that during enumeration, and Clear removes anything left.
            foreach (KeyValuePair<(int GpioBank, int PinId), EmbeddedGpioPin> pair in OpenPins)
            {
                ((int, int) _, EmbeddedGpioPin i) = pair;
                i.Dispose();
            }
            OpenPins.Clear();
            if (!disposing)
            {
                return;
            }
            // Controllers are disposed before drivers because each controller was built on top of
            // a driver.
            foreach (KeyValuePair<int, GpioController> pair in openControllers)
            {
                (int _, GpioController controller) = pair;
                controller.Dispose();
            }
            openControllers.Clear();
            foreach (KeyValuePair<int, LibGpiodDriver> pair in openDrivers)
            {
                (int _, LibGpiodDriver driver) = pair;
                driver.Dispose();
            }
            openDrivers.Clear();
        }
    }
}
