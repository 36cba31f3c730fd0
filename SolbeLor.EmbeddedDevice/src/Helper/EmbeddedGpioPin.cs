/*
 * Wraps one GPIO line on a shared GpioController and opens it in the chosen mode as soon as it is
 * built. Reads, writes and edge callbacks all go straight to the controller using this pin's id.
 * Disposing closes the line and removes the pin from its owner's cache, so the next OpenPin call
 * for the same bank and pin builds a new one.
 */
using System;
using System.Device.Gpio;

namespace SolbeLor.EmbeddedDevice.Helper
{
    public class EmbeddedGpioPin : IDisposable
    {
        /// <summary>
        /// Each read and each write goes to the controller; no value is cached here.
        /// </summary>
        public PinValue Value
        {
            get => Controller.Read(PinId);
            set => Controller.Write(PinId, value);
        }
        public int GpioBank { get; }

        public int PinId { get; }

        public GpioController Controller { get; }

        public EmbeddedGpioController BodeGpioController { get; }

        public EmbeddedGpioPin(int gpioBank, int pinId, PinMode mode, GpioController controller, EmbeddedGpioController bodeGpioController)
        {
            GpioBank = gpioBank;
            PinId = pinId;
            Controller = controller;
            BodeGpioController = bodeGpioController;
            controller.OpenPin(pinId, mode);
        }

        public void RegisterCallbackForPinValueChangedEvent(PinChangeEventHandler callback)
        {
            // With no event type given, callbacks fire on both rising and falling edges.
            RegisterCallbackForPinValueChangedEvent(PinEventTypes.Falling | PinEventTypes.Rising, callback);
        }

        public void RegisterCallbackForPinValueChangedEvent(PinEventTypes eventTypes, PinChangeEventHandler callback)
        {
            Controller.RegisterCallbackForPinValueChangedEvent(PinId, eventTypes, callback);
        }

        public void UnregisterCallbackForPinValueChangedEvent(PinChangeEventHandler callback)
        {
            Controller.UnregisterCallbackForPinValueChangedEvent(PinId, callback);
        }

        /// <summary>
        /// Close alone leaves the pin in the owner's cache, so OpenPin would still return this
        /// closed pin; only Dispose also removes it.
        /// </summary>
        public void Close()
        {
            Controller.ClosePin(PinId);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); //to tell the garbage collector that we have everything disposed of already (we did so by calling Dispose(bool disposing))
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }
            Close();
            // The (GpioBank, PinId) key matches the tuple EmbeddedGpioController.OpenPin uses to
            // store the pin.
            BodeGpioController.OpenPins.TryRemove((GpioBank, PinId), out EmbeddedGpioPin _);
        }
    }
}
