/*
 * Finds USB devices with this vendor ID and flashes firmware into them: an Intel HEX image,
 * embedded or read from a file, is parsed into records, the device's six-character serial is
 * patched into two of them, and each record is written to its address by a vendor control
 * transfer, followed by a reset. ProgramAllDevices is the entry point; it scans the bus, starts
 * one task per device that is in programming mode, has no firmware, or runs firmware whose config
 * string is not version 2.1, and hooks later device arrivals. Each task reads the serial from
 * EEPROM, programs the device, then polls up to 30 seconds for that serial to reappear. A static
 * flag keeps the scan-and-subscribe from running twice in one process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseCommon.Interfaces;
using SolbeLor.BaseCommon.ResourceLibrary;
using SolbeLor.BaseEngine.Enumerations;
using SolbeLor.LibUsbDevice.FileResources;
using SolbeLor.Tools.Common.Devices;
using SolbeLor.Tools.Common.Helper;
using static SolbeLor.BaseCommon.ResourceLibrary.LogMessages;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.BaseEngine;

namespace SolbeLor.LibUsbDevice
{
    public static class Bode100R1Programmer
    {
        /// <summary>
        /// Start address of the HEX record whose data bytes 6 to 15 receive the first ten serial
        /// bytes; UpdateSerialNumber writes the last two into the record at 0xD43.
        /// </summary>
        private const int SerialAddressInHexFile = 0xD33;
        private const int VendorId = 0x156D;
        private const int ProductIdInFirmwareExecutionMode = 0x0013;
        private const int ProductIdInFirmwareProgrammingMode = 0xF000;
        private const int ProductIdNoFirmware = 0x0001;
        private const int EepromSize = 2048;
        /// <summary>
        /// LoadFirmwareInBuffer rejects any other serial length, since six UTF-16 characters give
        /// exactly the twelve bytes patched into the image.
        /// </summary>
        private const int LengthSerialNumber = 6;
        /// <summary>
        /// Total attempts per record, not extra retries: the first failure leaves one retry, the
        /// second ends programming.
        /// </summary>
        private const int MaxRetriesPerTransfers = 2;
        private const int WaitTimeForRecovering = 10;
        private const int WaitTimeBeforeReset = 50;
        private static readonly Version CurrentFirmwareVersion = new Version(2, 1);
        /// <summary>
        /// Milliseconds that CheckFirmwareDownloadSuccessful polls for the reprogrammed device; the
        /// global lock wait in ProgramAllDevices is one second longer than this.
        /// </summary>
        private static readonly int FirmwareDownloadCheckDelay = 30000;
        /// <summary>
        /// Set only after the named global instance is acquired, so a failed acquisition leaves
        /// later calls free to try again.
        /// </summary>
        private static bool areAllDevicesProgrammed;

        public static void ProgramAllDevices()
        {
            // The named instance keeps concurrent callers from scanning and programming together;
            // waiting up to 31 seconds lets a running programming pass and its download check
            // finish first.
            if (areAllDevicesProgrammed || !SingleGlobalInstance.TryCreate(out var instance, "Bode100R1Programmer-ProgramAllDevices", FirmwareDownloadCheckDelay + 1000)) return;
            using (instance)
            {
                areAllDevicesProgrammed = true;
                // Registered once per process, because the flag is already set; later arrivals are
                // handled without waiting for their tasks.
                BaseEngine.Engine.EngineBase.DeviceAdded += (_, _) =>
                {
                    // Timeout 0 makes an arrival that overlaps another handler skip instead of
                    // queueing.
                    if (!SingleGlobalInstance.TryCreate(out var instance2, "Bode100R1Programmer-DeviceAdded", 0)) return;
                    // Passing null means the started tasks are not collected, so the handler
                    // returns while programming continues.
                    using (instance2) ProgramAllDevices(null);
                };
                var tasks = new List<Task>();
                ProgramAllDevices(tasks);
                // Blocks until every started programming task has ended; each task closes its own
                // device.
                Task.WaitAll(tasks.ToArray());
            }
        }

        /// <summary>
        /// Returns devices in programming or execution mode keyed by serial number;
        /// programming-mode devices and those whose serial can't be read share a placeholder key,
        /// made unique with a suffix.
        /// </summary>
        internal static Dictionary<string, DeviceInformation> EnumerateDevices()
        {
            var deviceList = new Dictionary<string, DeviceInformation>();

            int deviceAmount;
            try
            {
                // Counting first lets a bus enumeration failure be logged and yield an empty
                // result instead of throwing.
                deviceAmount = UsbDevice.AllDevices.Count(d => d.Vid == VendorId && (d.Pid == ProductIdInFirmwareProgrammingMode || d.Pid == ProductIdInFirmwareExecutionMode));
            }
            catch (UsbException exp)
            {
                Log.Write(() => exp.Message, LogTags.Hardware, exception: exp);
                deviceAmount = 0;
            }


            Log.Write(() => string.Format(R1DevicesFound, deviceAmount));
            if (deviceAmount <= 0) return deviceList;

            foreach (var device in UsbDevice.AllDevices)
                if (device.Vid == VendorId)
                {
                    switch (device.Pid)
                    {
                        case ProductIdInFirmwareProgrammingMode:
                        case ProductIdInFirmwareExecutionMode:
                        {
                            var serialNumber = DeviceDefinitions.DeviceWithUnknownSerialNumber;
                            // Only execution-mode devices are asked for a serial; a null answer
                            // keeps the placeholder.
                            if (device.Pid == ProductIdInFirmwareExecutionMode)
                                serialNumber = GetSerialNumberFromUsbDevice(device) ?? serialNumber;

                            // The revision is read as hundredths, e.g. Rev 210 gives "2.1" and
                            // Version 2.1.
                            var deviceInformation = new DeviceInformation(serialNumber, device.Name, DeviceType.Bode100R1, DeviceConnectionType.Usb, (uint)device.Vid, (uint)device.Pid, new Version(FormattableString.Invariant($"{device.Rev / 100d:0.0}")));
                            // Only the placeholder is disambiguated: three unknown devices become
                            // the placeholder, then "<placeholder> #1" and "<placeholder> #2". A
                            // repeated real serial is not renamed, and TryAdd keeps the first
                            // entry.
                            if (DeviceDefinitions.DeviceWithUnknownSerialNumber.Equals(serialNumber) &&
                                deviceList.ContainsKey(serialNumber))
                            {
                                var deviceCount = 0;
                                string newKey;
                                do
                                {
                                    newKey = $"{serialNumber} #{++deviceCount}";
                                } while (deviceList.ContainsKey(newKey));

                                serialNumber = newKey;
                            }

                            deviceList.TryAdd(serialNumber, deviceInformation);
                            break;
                        }
                    }
                }

            return deviceList;
        }

        /// <summary>
        /// Prefers the registry entry, then the device descriptor; 0 when neither is available or
        /// the device is null, which never matches VendorId.
        /// </summary>
        internal static uint GetVendorId(UsbDevice usbDevice)
        {
            if (usbDevice == null) return 0;

            if (usbDevice.UsbRegistryInfo != null) return (uint)usbDevice.UsbRegistryInfo.Vid;

            if (usbDevice.Info != null) return usbDevice.Info.Descriptor.VendorID;

            return 0;
        }

        /// <summary>
        /// Same lookup order as GetVendorId, for the product ID.
        /// </summary>
        internal static uint GetProductId(UsbDevice usbDevice)
        {
            if (usbDevice == null) return 0;

            if (usbDevice.UsbRegistryInfo != null) return (uint)usbDevice.UsbRegistryInfo.Pid;

            if (usbDevice.Info != null) return usbDevice.Info.Descriptor.ProductID;

            return 0;
        }

        /// <summary>
        /// Tries four sources in order and returns from the first that applies; only the last opens
        /// the device. Returns null when the device can't be opened, and may return null from the
        /// plug-and-play branch.
        /// </summary>
        internal static string GetSerialNumberFromUsbDevice(UsbRegistry device)
        {
            string serialNumber = null;
            if (device is WinUsbRegistry winUsbRegistry)
            {
                // The serial is the last backslash-separated segment of the instance ID, e.g.
                // "A\B\123456" gives "123456".
                serialNumber = winUsbRegistry.DeviceID.Split('\\').Last();
            }
            else if (device.DeviceProperties.TryGetValue("DeviceID", out var deviceId))
            {
                // Unlike the WinUSB branch, the whole DeviceID value is used without splitting.
                serialNumber = deviceId.ToString();
            }
            else if (device.DeviceProperties.TryGetValue("DevicePlugPlayRegistryKey", out var pnpKey))
            {
                var strParts = pnpKey?.ToString()?.Split('\\');
                // Accepted only if the second-to-last segment has six characters, the serial
                // length LoadFirmwareInBuffer requires; otherwise the result stays null.
                if (strParts != null && strParts.Length > 2 && strParts[^2].Length == 6) serialNumber = strParts[^2];
            }
            else
            {
                Log.Write(() => string.Format(OpeningUSBDevice, $"[{nameof(device.Name)}={device.Name}]"));
                if (!device.Open(out var usbDevice))
                {
                    Log.Write(() => "!Open", LogTags.Engine, LogLevel.Warning);
                    return null;
                }

                Log.Write(() => "SerialString=" + usbDevice.Info.SerialString);
                serialNumber = usbDevice.Info.SerialString;
                // Closed again so the handle isn't held open during enumeration.
                usbDevice.Close();
            }

            return serialNumber;
        }

        /// <summary>
        /// Returns a code instead of throwing: any exception, including a serial
        /// LoadFirmwareInBuffer rejects, becomes EngineErrorFirmwareCopyFailed. With
        /// enforceProgramming false, a device already in execution mode is left untouched.
        /// </summary>
        internal static FirmwareErrorCode ProgramEngine(UsbDevice usbDevice, string serialNumber, Action<double> statusUpdate, string fileName = null, bool enforceProgramming = true)
        {
            var logTag = LogTags.Engine + " [" + serialNumber + "]";
            try
            {
                Log.Write(() => ProgrammingEngineStarted + " [" + serialNumber + "]", logTag, LogLevel.Info);

                if (usbDevice == null) return FirmwareErrorCode.EngineErrorUsbHandoffFailed;

                if (!enforceProgramming && GetVendorId(usbDevice) == VendorId &&
                    GetProductId(usbDevice) == ProductIdInFirmwareExecutionMode)
                    // device is already in the desired USB mode. No flashing was triggered.
                    return FirmwareErrorCode.EngineAlreadyInUsbExecutionMode;

                string hexFile;
                try
                {
                    hexFile = GetHexImageAsString(fileName);
                }
                catch (IOException exp)
                {
                    Log.Write(() => Exceptions.UnhandledException, logTag, LogLevel.Error, exception: exp);
                    return FirmwareErrorCode.EngineErrorHexReadFailed;
                }

                // The same 0x01 write that ResetDevice sends first, done before any record so no
                // record is written without it; the value defaults to 0x7F92.
                if (!ControlTransfer(usbDevice, new byte[] { 0x01 })) return FirmwareErrorCode.EngineErrorFirmwareCopyFailed;

                statusUpdate.Invoke(0);
                IntelHexRecord[] hexBuffer = null;
                // A null serial, e.g. from an EEPROM with no serial set, throws here and ends in
                // the outer catch.
                LoadFirmwareInBuffer(hexFile, serialNumber, ref hexBuffer);

                for (var bufferIndex = 0; bufferIndex < hexBuffer.Length; bufferIndex++)
                {
                    var retriesLeft = MaxRetriesPerTransfers;
                    while (retriesLeft > 0)
                    {
                        // The record address goes into the setup packet's Value; casting to short
                        // keeps the 16 bits, so addresses from 0x8000 become negative numbers with
                        // the same bit pattern.
                        if (ControlTransfer(usbDevice, hexBuffer[bufferIndex].GetData(), (short)hexBuffer[bufferIndex].Address)) break;

                        retriesLeft--;
                        Log.Write(() => $"{nameof(ControlTransfer)} failed @ {bufferIndex}. Retries left: {retriesLeft}", LogTags.Generic, LogLevel.Warning);

                        if (retriesLeft == 0)
                        {
                            Log.Write(() => $"{nameof(ControlTransfer)} error: {UsbDevice.LastErrorString} {UsbDevice.LastErrorNumber}", LogTags.Generic, LogLevel.Error);
                            return FirmwareErrorCode.EngineErrorFirmwareCopyFailed;
                        }

                        Thread.Sleep(WaitTimeForRecovering);
                    }
                    // Reported after each record as a share of all records, e.g. 200 records give
                    // 0, 0.5, ... 99.5; the final 100 comes from CheckFirmwareDownload.
                    statusUpdate.Invoke(bufferIndex * 100.0 / hexBuffer.Length);
                }
                Thread.Sleep(WaitTimeBeforeReset);

                Log.Write(() => nameof(ProgramEngine) + " -> " + nameof(ResetDevice) + " [" + serialNumber + "]", logTag);
                // Its result is not checked; success is only confirmed later by the serial
                // reappearing.
                ResetDevice(usbDevice);

                Log.Write(() => nameof(ProgramEngine) + " -> " + "FirmwareDownloadComplete" + " [" + serialNumber + "]", logTag, LogLevel.Info);
                return FirmwareErrorCode.EngineSuccess;
            }
            catch (Exception exp)
            {
                Log.Write(() => Exceptions.UnhandledException, logTag, LogLevel.Error, exception: exp);
                return FirmwareErrorCode.EngineErrorFirmwareCopyFailed;
            }
        }

        /// <summary>
        /// Closes the caller's device so it can re-enumerate, then reopens it only if the serial
        /// shows up again within the check window.
        /// </summary>
        internal static FirmwareErrorCode CheckFirmwareDownload(IDevice device, string serialNumber, Action<double> statusUpdate)
        {
            device.Close();
            if (!CheckFirmwareDownloadSuccessful(serialNumber)) return FirmwareErrorCode.EngineErrorFirmwareCopyFailed;

            device.Init();
            statusUpdate.Invoke(100);
            // Success is reported as already in execution mode, the same code ProgramDevice
            // returns.
            return FirmwareErrorCode.EngineAlreadyInUsbExecutionMode;
        }

        /// <summary>
        /// Polls every 250 ms, about 120 times in the 30-second window, whether the enumeration of
        /// a new device object lists the given serial as a key.
        /// </summary>
        internal static bool CheckFirmwareDownloadSuccessful(string serialNumber)
        {
            var device = new Bode100R1Device();
            using var cts = new CancellationTokenSource();
            cts.CancelAfter(FirmwareDownloadCheckDelay);
            do
            {
                Thread.Sleep(250);
                if (device.EnumerateDevices().Any(d => d.Key == serialNumber)) return true;
                if (cts.Token.IsCancellationRequested) return false;
            } while (!cts.Token.IsCancellationRequested);

            return true;
        }

        /// <summary>
        /// Sends data as a vendor request; only a disposed device is turned into false, other
        /// exceptions reach the caller.
        /// </summary>
        internal static bool ControlTransfer(UsbDevice usbDevice, byte[] data, short? value = null)
        {
            try
            {
                var setupPacket = SetupPacket(value);
                return usbDevice.ControlTransfer(ref setupPacket, data, data.Length, out _);
            }
            catch (ObjectDisposedException exp)
            {
                Log.Write(() => exp.Message, LogTags.Generic, LogLevel.Warning, exception: exp);
                return false;
            }
        }

        /// <summary>
        /// Sends the one-byte commands 2, 6 and 4 on endpoint 2, 50 ms apart, then reads up to 2048
        /// bytes from endpoint 1. On any exception the error handler is called and an empty span is
        /// returned, which Open rejects by its size check.
        /// </summary>
        internal static ReadOnlySpan<byte> ReadEEPROM(UsbDevice usbDevice)
        {
            try
            {
                var usbWriter = usbDevice.OpenEndpointWriter(WriteEndpointID.Ep02);
                // The lock is local to this call, so it orders only these writes and the read, not
                // other users of the device.
                var usbLocker = new ReaderWriterLockSlim();
                usbWriter.Write(new byte[] { 2 }, usbLocker);
                Thread.Sleep(50);
                usbWriter.Write(new byte[] { 6 }, usbLocker);
                Thread.Sleep(50);
                usbWriter.Write(new byte[] { 4 }, usbLocker);

                var usbReader = usbDevice.OpenEndpointReader(ReadEndpointID.Ep01, 2048);
                var response = usbReader.Read(2048, usbLocker);
                usbReader.Dispose();
                usbWriter.Dispose();
                return response;
            }
            catch (Exception e)
            {
                VnaErrorHandler.OnEngineException(usbDevice, ExceptionDispatchInfo.Capture(e));
                return null;
            }
        }

        /// <summary>
        /// Same command sequence as ReadEEPROM but ending with 5, then the data goes out on
        /// endpoint 1. Exceptions, including the size check, are handed to the error handler and
        /// never reach the caller.
        /// </summary>
        internal static void WriteEEPROM(UsbDevice usbDevice, ReadOnlySpan<byte> data)
        {
            UsbEndpointWriter usbWriter = null;
            UsbEndpointWriter usbWriter2 = null;
            try
            {
                if (data.Length > 2048) throw new IOException("EEPROMSize");

                var usbLocker = new ReaderWriterLockSlim();
                usbWriter = usbDevice.OpenEndpointWriter(WriteEndpointID.Ep02);
                usbWriter.Write(new byte[] { 2 }, usbLocker);
                Thread.Sleep(50);
                usbWriter.Write(new byte[] { 6 }, usbLocker);
                Thread.Sleep(50);
                usbWriter.Write(new byte[] { 5 }, usbLocker);
                usbWriter2 = usbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);
                usbWriter2.Write(data, usbLocker);

                usbWriter2.Dispose();
                usbWriter.Dispose();
            }
            catch (Exception e)
            {
                VnaErrorHandler.OnEngineException(usbDevice, ExceptionDispatchInfo.Capture(e));
            }
            finally
            {
                usbWriter2?.Dispose();
                usbWriter?.Dispose();
            }
        }

        /// <summary>
        /// An empty or whitespace name selects the embedded image; a file name is read as ASCII,
        /// and its IOException reaches ProgramEngine as EngineErrorHexReadFailed.
        /// </summary>
        internal static string GetHexImageAsString(string fileName)
        {
            string hexFile;
            if (string.IsNullOrWhiteSpace(fileName)) hexFile = Encoding.ASCII.GetString(FileResources.Files.Bode100R1);
            else
                using (var inStream = new StreamReader(fileName, Encoding.ASCII))
                {
                    hexFile = inStream.ReadToEnd();
                    inStream.Close();
                }

            return hexFile;
        }

        /// <summary>
        /// Parses each ":"-started record from its byte count, address, type and data digits;
        /// checksum and line breaks are never read, so patched data digits need no checksum update.
        /// </summary>
        internal static void LoadFirmwareInBuffer(string firmwareAsString, string serialNumber, ref IntelHexRecord[] buffer)
        {
            if (serialNumber == null || serialNumber.Length != LengthSerialNumber) throw new ArgumentOutOfRangeException(nameof(serialNumber));

            // UTF-16 little-endian gives two bytes per character, e.g. "123456" becomes
            // 0x31,0x00,0x32,0x00 and so on, twelve in all.
            var serialBytes = Encoding.Unicode.GetBytes(serialNumber);
            var lines = firmwareAsString.Split(':'); // split content by line start ":" 
            // Text before the first ':' is dropped, so one record per remaining piece.
            buffer = new IntelHexRecord[lines.Length - 1];

            for (var lineIndex = 0; lineIndex < buffer.Length; lineIndex++) // loop lines
            {
                var currentLine = lines[lineIndex + 1]; // shoot the empty line at the beginning
                var dataCount = Convert.ToInt16(currentLine.Substring(0, 2), 16); // get count of data of this line

                // Assigning through the array index updates the stored struct in place; a copy in
                // a local would be lost.
                buffer[lineIndex].Address = Convert.ToUInt16(currentLine.Substring(2, 4), 16); // get flash address from this line
                buffer[lineIndex].Type = Convert.ToByte(currentLine.Substring(6, 2), 16); // store record type

                // Patching happens on the text before data digits are parsed, so the serial ends
                // up in the record's bytes.
                currentLine = UpdateSerialNumber(currentLine, buffer[lineIndex].Address, serialBytes);

                var tmpData = new byte[dataCount];
                for (var dataIndex = 0; dataIndex < dataCount; dataIndex++) // loop data of this line
                    tmpData[dataIndex] = Convert.ToByte(currentLine.Substring(dataIndex * 2 + 8, 2), 16);

                buffer[lineIndex].StoreData(tmpData);
            }
        }

        #region Privates

        /// <summary>
        /// Reads the EEPROM, retrying once after a successful reset if the read throws, and returns
        /// the stored serial or null when it isn't set. Throws if the content is shorter than
        /// EepromSize or the type byte is outside 0x10 to 0x1F.
        /// </summary>
        private static string Open(UsbDevice usbDevice)
        {
            ReadOnlySpan<byte> eepromContent;
            try
            {
                eepromContent = ReadEEPROM(usbDevice);
            }
            catch (Exception exp)
            {
                Log.Write(() => Exceptions.UnhandledException, LogTags.Engine, LogLevel.Error, exception: exp);
                if (!ResetDevice(usbDevice)) throw;
                eepromContent = ReadEEPROM(usbDevice);
            }

            if (eepromContent.Length < EepromSize) throw new IOException("EEPROMSize");

            //EEPROM-Daten auslesen
            //Device-Serial: 
            ReadOnlySpan<byte> buf = eepromContent;
            //die Seriennummer nur auslesen ob gesetzt ist
            string serialnumber = null; // liegt im Bereich HWID
            // Byte 18 is the last of the six serial bytes at offsets 13 to 18; zero there means no
            // serial is stored.
            if (buf[18] != 0)
            {
                serialnumber = Encoding.ASCII.GetString(buf.Slice(13, 6).ToArray(), 0, 6);
            }
            var deviceType = buf[10];
            if (deviceType is < 0x10 or > 0x1f) throw new ArgumentOutOfRangeException($"{nameof(deviceType)}: 0x{deviceType:x}");
            return serialnumber;
        }

        /// <summary>
        /// For the record at 0xD33, characters from index 20 (data byte 6) get serial bytes 0 to 9;
        /// for 0xD43, characters from index 8 (data byte 0) get bytes 10 and 11. If the first
        /// record holds 16 bytes, the twelve bytes lie contiguously at 0xD39 to 0xD44.
        /// </summary>
        private static string UpdateSerialNumber(string currentLine, ushort address, byte[] serialBytes)
        {
            if (address == SerialAddressInHexFile)
            {
                var currentLineBuilder = new StringBuilder(currentLine);
                var idx = 20;
                for (var serialIndex = 0; serialIndex < 10; serialIndex++)
                {
                    var hexSerial = serialBytes[serialIndex].ToString("X");
                    currentLineBuilder[idx++] = hexSerial[0];
                    currentLineBuilder[idx++] = hexSerial.Length == 2 ? hexSerial[1] : '0';
                }

                currentLine = currentLineBuilder.ToString();
            }
            else if (address == 0xD43)
            {
                var currentLineBuilder = new StringBuilder(currentLine);
                var idx = 8;
                for (var serialIndex = 10; serialIndex < 12; serialIndex++)
                {
                    var hexSerial = serialBytes[serialIndex].ToString("X");
                    currentLineBuilder[idx++] = hexSerial[0];
                    currentLineBuilder[idx++] = hexSerial.Length == 2 ? hexSerial[1] : '0';
                }

                currentLine = currentLineBuilder.ToString();
            }

            return currentLine;
        }

        /// <summary>
        /// RequestType 0x40 is a vendor request from host to device; 0x7F92 is the Value used when
        /// no record address is given.
        /// </summary>
        private static UsbSetupPacket SetupPacket(short? value = null)
        {
            var setupPacket = new UsbSetupPacket
            {
                Request = 0xA0,
                RequestType = 0x40,
                Value = value ?? 0x7F92,
                Index = 0
            };
            return setupPacket;
        }

        /// <summary>
        /// Writes 0x01 and then 0x00 to the default value; false if either transfer fails, and the
        /// second is then not sent.
        /// </summary>
        private static bool ResetDevice(UsbDevice usbDevice)
        {
            //Reset to Execution mode
            if (!ControlTransfer(usbDevice, new byte[] { 0x01 })) return false;

            //Reset to boot mode 
            if (!ControlTransfer(usbDevice, new byte[1])) return false;
            return true;
        }

        /// <summary>
        /// Takes a snapshot of the bus so a failing enumeration only logs; every device of this
        /// vendor that gets opened is either handed to a programming task or closed right away.
        /// </summary>
        private static void ProgramAllDevices(ICollection<Task> tasks)
        {
            List<UsbRegistry> availableDevices;
            try
            {
                availableDevices = UsbDevice.AllDevices.ToList();
            }
            catch (UsbException exp)
            {
                Log.Write(() => exp.Message, LogTags.Hardware, exception: exp);
                return;
            }

            foreach (var device in availableDevices)
            {
                if (device.Vid != VendorId) continue;
                var usbDevice = device.Device;
                if (usbDevice == null) continue;

                // A config string that doesn't parse as a version counts as outdated, e.g. "2.0"
                // or text both trigger reprogramming while "2.1" does not.
                var configString = usbDevice.Configs.First()?.ConfigString;
                var isCurrentFirmwareVersion = Version.TryParse(configString, out var firmwareVersion) && firmwareVersion == CurrentFirmwareVersion;

                Task<FirmwareErrorCode> programmer;
                switch (device.Pid)
                {
                    case ProductIdInFirmwareProgrammingMode:
                        // R1-device is in firmware-programming mode => option: in-house device service tool
                    case ProductIdNoFirmware: // R1-device has lost firmware
                    // R1-device has an obsolete firmware
                    // don't have to check if R1 is in firmware-programming mode. 
                    // This ensures that ongoing firmware programming processes will not delayed.
                    case ProductIdInFirmwareExecutionMode when !isCurrentFirmwareVersion:
                        // The task owns the device: it closes it in finally whether programming
                        // succeeds, fails or throws.
                        programmer = Task.Run(() =>
                        {
                            try
                            {
                                return ProgramDevice(usbDevice);
                            }
                            catch (Exception exp)
                            {
                                Log.Write(() => exp.Message, LogTags.Hardware, LogLevel.Warning, exception: exp);
                                return FirmwareErrorCode.EngineErrorFirmwareCopyFailed;
                            }
                            finally
                            {
                                usbDevice.Close();
                            }
                        });
                        // Null when called from the arrival handler, so nothing waits on the task.
                        tasks?.Add(programmer);
                        break;
                    default:
                        // Devices that need no programming, including other product IDs, are
                        // closed here.
                        usbDevice.Close();
                        break;
                }
            }
        }

        /// <summary>
        /// Maps a successful write to EngineAlreadyInUsbExecutionMode only when the serial
        /// reappears in time, otherwise to EngineErrorFirmwareCopyFailed; other results pass
        /// through. Exceptions from Open propagate to the task's catch.
        /// </summary>
        private static FirmwareErrorCode ProgramDevice(UsbDevice usbDevice)
        {
            //Bode mit Programmier-PID:  ganz normales flashen 
            //Seriennummer unbekannt
            var serialNumber = Open(usbDevice); //serialnumber will be determined from EEPROM of Bode
            // Programming is always enforced here, so the early exit for devices in execution mode
            // is never taken.
            var result = ProgramEngine(usbDevice, serialNumber, _ => { });
            switch (result)
            {
                case FirmwareErrorCode.EngineSuccess when !CheckFirmwareDownloadSuccessful(serialNumber):
                    return FirmwareErrorCode.EngineErrorFirmwareCopyFailed;
                case FirmwareErrorCode.EngineSuccess:
                    return FirmwareErrorCode.EngineAlreadyInUsbExecutionMode;
                default:
                    return result;
            }
        }

        #endregion
    }

    [ExcludeFromCodeCoverage]
    internal struct IntelHexRecord
    {
        /// <summary>
        /// Compares length, address, type and the data arrays with ==, which for arrays compares
        /// references.
        /// </summary>
        public static bool operator ==(IntelHexRecord a, IntelHexRecord b)
        {
            return a.Length == b.Length && a.Address == b.Address && a.Type == b.Type && a.GetData() == b.GetData();
        }

        public static bool operator !=(IntelHexRecord a, IntelHexRecord b) { return !(a == b); }

        public override bool Equals(object obj)
        {
            return obj is IntelHexRecord record ? this == record : false;
        }

        public override int GetHashCode()
        {
            return Length.GetHashCode() ^ Address.GetHashCode() ^ Type.GetHashCode() ^ Data.GetHashCode();
        }

        /// <summary>
        /// Length follows the array; the count field is two hex digits, so at most 255 and it fits
        /// a byte.
        /// </summary>
        public void StoreData(byte[] data)
        {
            Data = data;
            Length = (byte)Data.Length;
        }

        public byte[] GetData() { return Data; }

        #region Properties

        public byte[] Data { get; private set; }

        public byte Length { get; private set; }

        /// <summary>
        /// The target address sent as the control transfer Value; Type is parsed but the sending
        /// code doesn't use it.
        /// </summary>
        public ushort Address { get; set; }

        public byte Type { get; set; }

        #endregion
    }
}
