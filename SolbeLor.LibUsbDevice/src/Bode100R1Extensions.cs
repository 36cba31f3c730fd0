/*
 * Adds write and read helpers, with locking and error checks, to LibUsbDotNet endpoint writers and
 * readers. Each transfer runs under the read side of the caller's ReaderWriterLockSlim, so
 * transfers can overlap while opening or closing the device waits for them. A device found closed
 * is logged and gives a zero or empty result. Other failures are rethrown only while a device with
 * the same serial string is still enumerated; otherwise the device is closed and the call returns
 * normally.
 */
namespace SolbeLor.LibUsbDevice
{
    using System;
    using System.Linq;
    using System.Threading;
    using BaseCommon.ResourceLibrary;
    using BaseEngine.Engine;
    using Tools.Common.Logging;
    using LibUsbDotNet;
    using LibUsbDotNet.Main;

    internal static class Bode100R1Extensions
    {
        internal static int Write(
            this UsbEndpointWriter writer, 
            ReadOnlySpan<byte> data, 
            ReaderWriterLockSlim usbOpenLock, 
            int timeout = 1000)
        {
            var transferred = 0;

            try
            {
                // The lock is released in the inner finally before any error exception is created,
                // so the logging, the sleep and the bus scan in the catch blocks run without
                // holding it.
                usbOpenLock.EnterReadLock();

                var ec = ErrorCode.Success;
                try
                {
                    // A closed device becomes an ObjectDisposedException, which the first catch
                    // handles: there is no rethrow, the device is closed and the count stays 0.
                    if (!writer.Device.IsOpen)
                    {
                        throw new ObjectDisposedException("DeviceNotFound");
                    }

                    // The span is copied into a new array because this library Write overload
                    // takes a byte array.
                    ec = writer.Write(data.ToArray(), timeout, out transferred);
                }
                finally
                {
                    usbOpenLock.ExitReadLock();
                }

                if (ec != ErrorCode.Success)
                {
                    throw new HardwareCommunicationException(
                        writer.Device.Info.SerialString,
                        (int)ec,
                        $"{ec}: {UsbDevice.LastErrorString} ({UsbDevice.LastErrorNumber})");
                }

                // A partial transfer is also an error: if 64 bytes are sent and 60 are accepted,
                // this throws and goes to the general catch.
                if (transferred != data.Length)
                {
                    throw new HardwareCommunicationException(Exceptions.DataNotSentCompletely);
                }
            }
            catch (ObjectDisposedException ode)
            {
                Log.Write(
                    () => ode.Message,
                    "Hardware",
                    LogLevel.Warning,
                    writer,
                    ode);

                writer.Device.Close();
            }
            catch (Exception exp)
            {
                Log.Write(
                    () => exp.Message,
                    "Hardware",
                    LogLevel.Warning,
                    writer,
                    exp);

                // After the 250 ms pause the bus is scanned. The exception is rethrown only when
                // an enumerated device has a non-null serial string equal to this writer's, so a
                // writer whose serial string is null never rethrows.
                Thread.Sleep(250);

                // Rethrow the exception if the USB device is still present
                if (UsbDevice.AllDevices.Any(d => (d?.Device?.Info?.SerialString != null && d.Device?.Info?.SerialString == writer?.Device?.Info?.SerialString)))
                {
                    throw;
                }

                // When no matching device is found, the device is closed and the byte count
                // reached before the failure is returned instead of throwing.
                writer.Device.Close();
            }
            return transferred;
        }

        internal static ReadOnlySpan<byte> Read(
            this UsbEndpointReader reader, 
            int length, 
            ReaderWriterLockSlim usbOpenLock, int timeout = 1000)
        {
            // Uses the same lock and error scheme as Write. On success the returned buffer has the
            // requested length, and a read shorter than that is an error. When the device is
            // treated as gone, an empty buffer is returned.
            var readData = new byte[length];

            try
            {
                ErrorCode ec;
                var transferred = 0;

                usbOpenLock.EnterReadLock();
                try
                {
                    if (reader.Device.IsOpen == false)
                    {
                        throw new ObjectDisposedException("DeviceNotFound");
                    }

                    // Data goes straight into readData, which is returned only when the read
                    // succeeds with the full length.
                    ec = reader.Read(readData, timeout, out transferred);
                }
                finally
                {
                    usbOpenLock.ExitReadLock();
                }

                if (ec != ErrorCode.Success)
                {
                    throw new HardwareCommunicationException(
                        reader.Device.Info.SerialString,
                        (int)ec,
                        $"{ec}: {UsbDevice.LastErrorString} ({UsbDevice.LastErrorNumber})");
                }

                if (transferred != length)
                {
                    throw new HardwareCommunicationException(Exceptions.DataNotSentCompletely);
                }
            }
            catch (ObjectDisposedException ode)
            {
                Log.Write(
                    () => ode.Message,
                    "Hardware",
                    LogLevel.Warning,
                    reader,
                    ode);

                reader.Device.Close();
                return ReadOnlySpan<byte>.Empty;
            }
            catch (Exception exp)
            {
                Log.Write(
                    () => exp.Message,
                    "Hardware",
                    LogLevel.Warning,
                    reader,
                    exp);

                Thread.Sleep(250);

                // Rethrow the exception if the USB device is still present
                if (UsbDevice.AllDevices.Any(d => (d?.Device?.Info?.SerialString != null && d.Device?.Info?.SerialString == reader?.Device?.Info?.SerialString)))
                {
                    throw;
                }

                reader.Device.Close();
                return ReadOnlySpan<byte>.Empty;
            }

            // The array converts implicitly to ReadOnlySpan<byte>, so the caller gets all length
            // bytes.
            return readData;
        }
    }
}
