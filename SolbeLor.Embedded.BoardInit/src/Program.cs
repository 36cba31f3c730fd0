/*
 * Parses the command-line options into a Parameter and then runs the requested work in a fixed
 * order: first the boot-time initialization (FPGA programming, serial number, file checks, NTP
 * sync, RAUC slot marking, LED color), then the production and maintenance actions (TPM serial,
 * device certificate, MAC and IP addresses, production date, USB power delivery memory, tests, TPM
 * clear). Several actions return right after running, so later options are skipped; others fall
 * through and can run together in one call. The PID file written during initialization is removed
 * by the unload handler, which ties CreatePidFile, SigTermEventHandler and DeletePidFile together
 * through one shared path.
 */
using System;
using System.Device.Gpio;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.Embedded.BoardHelper;
using SolbeLor.Embedded.Helper;
using SolbeLor.Embedded.ResourceLibrary;
using SolbeLor.EmbeddedDevice.Helper;
using SolbeLor.Tools.Common.Helper;
using SolbeLor.Tools.Common.Events;
using SolbeLor.Embedded.Helper.Common;
using SolbeLor.Embedded.Helper.Configuration.Helper;
using SolbeLor.Embedded.Helper.Configuration.Models.IpSettings;
using SolbeLor.Embedded.Helper.Network;
using SolbeLor.Embedded.Helper.Rauc;
using Resources = SolbeLor.Embedded.Helper.Properties.Resources;
using FileAccess = SolbeLor.Embedded.Helper.FileAccess;

namespace SolbeLor.Embedded.BoardInit
{
    public static class Program
    {
        /// <summary>
        /// Options are checked in the order written here, not in the order given on the command
        /// line: write serial, certificate, ShowTpmSerial, ReadSomInfo and both USB power delivery
        /// options end the run, and TestResetPin exits the process.
        /// </summary>
        public static async Task Main(string[] args)
        {
            Parameter? parameter = null;
            // On a parse error each error is printed with its tag and whether it stops processing,
            // and WithParsed is never called, so parameter stays null.
            var parserResult = Parser.Default.ParseArguments<Parameter>(args)
                .WithParsed(p => { parameter = p; })
                .WithNotParsed(e =>
                {
                    foreach (var error in e)
                    {
                        Console.WriteLine($"{error.Tag}: {error.StopsProcessing}");
                    }
                });

            // Both checks lead to the same exit, so every later line may use parameter without a
            // null check.
            if (parserResult.Tag == ParserResultType.NotParsed || parameter == null)
            {
                return;
            }

            // The unload handler logs the end and deletes the PID file; the reboot path below
            // unsubscribes it again first.
            AssemblyLoadContext.Default.Unloading += SigTermEventHandler;
            Console.CancelKeyPress += CancelKeyHandler;
            // Logging has to be set up here, before the first Log.Write; the UDP target IP comes
            // from the command line.
            Logging.SetupLogger(CommonBodeDefinitions.BoardInitLogFile, LogLevel.InfoLogs, DefaultSettingsDefinition.LogSettingsUdpPort, parameter.LogUdpIp, false, true);
            Log.Write(() => string.Format(Resources.General_Start, nameof(BoardInit)));

            if (parameter.InitialInit)
            {
                // These four jobs run side by side and are joined at different points below: the
                // serial number at once, the FPGA before the LED is set, the NTP sync with a
                // timeout, and the USB power delivery status last.
                var fpgaInitTask = Task.Run(InitFpga);
                var usbPdPrintStatusTask = Task.Run(UsbPd.PrintStatus);
                var generateNewSerialNumberTask = Task.Run(SerialNumber.Init);
                var ntpSyncTask = ClockCheck.SyncDateTime(true);

                BoardInfo.ShowVersion();
                Eeprom.ReadSomInfo();
                ShowDebugInfo();
                CreatePidFile();
                var deviceSettingMissing = false;

                Log.Write(() => Resources.FileCheck_Header, nameof(BoardInit));

                // Collects every reason for a reboot: a failed device type file check here and a
                // negative serial number result further down.
                deviceSettingMissing |= !FileHandling.CheckDeviceTypeFile();
                FileHandling.CheckManagementPortFile();
                FileHandling.CheckSoftwareVersionFiles();

                // The serial number result picks the path: -2 leads to the fallback web server,
                // any other negative value counts as a missing setting.
                int returnValue = await generateNewSerialNumberTask.ConfigureAwait(false);
                // On -2 the rest of the initialization is skipped: usb0 gets a static address,
                // file rights are set, the slot is marked good and a small web server runs until
                // the host shuts down.
                if (returnValue == -2)
                {
                    // error: its not a SolbeLor device
                    Log.Write(() => LogMessages.LogInfo_NoSerialInTPM, nameof(BoardInit), LogLevel.ErrorLogs);

                    // explicit configure usb0 for accessing the webinterface
                    var ipSettings = new Ipv4Settings(true);
                    NetworkSettingsHelper.ReconfigureAfterStaticUsb0IpChange(ipSettings, true);

                    // needs to be called for accessability by custom user when hardware is not known
                    FileAccess.SetUserRightsForFilesAndFolders();

                    // Marked good here too, since this branch returns before the other call sites
                    // are reached.
                    await Rauc_MarkSlotAsGoodAsync().ConfigureAwait(false);

                    Log.Write(() => LogMessages.LogInfo_OcsWebServer, nameof(BoardInit));

                    var builder = WebApplication.CreateBuilder();
                    // this is actually not crucial, because the hardware is not known to be SolbeLor hardware (no serial found). So any other USB-based service could be available at port 8080, which would conflict here.
                    builder.WebHost.UseKestrel(serverOptions => {
                        // Listens on port 8080 on every local address, over plain HTTP.
                        serverOptions.ListenAnyIP(8080);
                    });
                    var app = builder.Build();
                    // The route contains the serial number read from file at startup, for example
                    // /device/123/status for serial 123, and always answers Ready.
                    app.MapGet("/device/" + FileAccess.ReadSerial() + "/status", () => DeviceStatus.Ready);
                    // Returns the board's local time, so a client can compare it before calling
                    // setdate.
                    app.MapGet("/getdate", () => DateTime.Now);
                    app.MapGet("/setdate/{date}", context =>
                    {
                        // A missing route value becomes an empty string, which DateTime.TryParse
                        // rejects, so the request ends with 422.
                        var dateString = context.Request.RouteValues["date"]?.ToString() ?? string.Empty;
                        context.Response.ContentType = "text/plain; charset=utf-8";
                        // The body echoes the caller's input, so the type is fixed to plain text
                        // and browsers are told not to guess another one.
                        context.Response.Headers["X-Content-Type-Options"] = "nosniff";

                        // Parsed with the current culture; only a parsable value reaches
                        // DateAndTime.SetDateTime.
                        if (DateTime.TryParse(dateString, out var dateTime))
                        {
                            DateAndTime.SetDateTime(dateTime);
                            context.Response.StatusCode = StatusCodes.Status200OK;
                            return context.Response.WriteAsync(@$"Date set to {dateString}.");
                        }
                        context.Response.StatusCode =
                            StatusCodes.Status422UnprocessableEntity;
                        return context.Response.WriteAsync(@$"Could not parse DateTime string '{dateString}'");
                    });

                    // Blocks until the web host stops, then Main returns without running any other
                    // option.
                    await app.RunAsync().ConfigureAwait(false);
                    return;
                }

                // Only negative values other than -2 get here, since -2 has already returned.
                deviceSettingMissing |= returnValue < 0;
                UbootEnvironmentVariable.SyncMacAddressesWithFiles();

                // When a setting was missing, the slot is marked good before the reboot so the
                // reboot is not taken as a failed start.
                if (deviceSettingMissing)
                {
                    await Rauc_MarkSlotAsGoodAsync().ConfigureAwait(false);

                    // Unsubscribed so that the unload during the reboot neither logs the program
                    // end nor deletes the PID file.
                    AssemblyLoadContext.Default.Unloading -= SigTermEventHandler;
                    Log.Write(() => LogMessages.LogInfo_RebootingDevice, nameof(BoardInit));
                    RebootDevice.Execute();
                }

                // When the settings file check fails, the USB IP settings are reconfigured with
                // the true flag.
                var createDefaultSettings = !FileHandling.CheckSettingsFile(true);
                if (createDefaultSettings)
                {
                    UsbNetwork.CheckAndReconfigureIpSettings(true);
                }

                // Sets the file capabilities and only logs the command that lets a non-root
                // process use port 80.
                SetFileCapabilities.Execute();
                Log.Write(() => string.Format(Resources.BoardInfo_RunCmd, CommonBodeDefinitions.AllowPort80ToNonRootProcess), nameof(BoardInit));

                // Wait for the FPGA programming finished
                await fpgaInitTask.ConfigureAwait(false);

                // this must be after the fpga programming!
                // even when only executed one time when initializing everything, because before that the LED defaults to red for Bode500, which is not intended.
                SetLedColor();

                // checking NTP. Shell call blocks, need to be executed after file creation initialization
                if(ntpSyncTask?.Wait(CommonBode500Definitions.NtpSynchronizationTimeout) == false)
                {
                    // Wait returns false only on timeout; when ntpSyncTask is null, ?.Wait yields
                    // null and neither branch is taken.
                    Log.Write(() => Resources.ClockCheck_NtpSyncTimeout, nameof(BoardInit), LogLevel.ErrorLogs);
                }
                else if (ntpSyncTask?.Result != null && ntpSyncTask.Result.ExitCode != 0)
                {
                    // A finished sync with a nonzero exit code logs the code and the error output
                    // of the shell command.
                    Log.Write(() => Resources.ClockCheck_NtpSyncError, nameof(BoardInit), LogLevel.ErrorLogs);
                    Log.Write(() => $"ExitCode: {ntpSyncTask.Result.ExitCode}", nameof(BoardInit), LogLevel.ErrorLogs);
                    Log.Write(() => "ErrorOutput: \n" + ntpSyncTask.Result.ErrorOutput, nameof(BoardInit), LogLevel.ErrorLogs);
                }

                // Third place where the slot is marked good, at the end of the normal
                // initialization path.
                await Rauc_MarkSlotAsGoodAsync().ConfigureAwait(false);

                // At the end of initializing everything we read the USB power delivery configuration. This way the log contains a copy in the end. if something goes wrong here and crashes the application, the log is probably still sufficient for debugging
                await usbPdPrintStatusTask.ConfigureAwait(false);

                // Raised as the last step of initialization, after the slot is marked and the USB
                // power delivery status is logged.
                Log.Write(()=> $"{nameof(GlobalSystemEvent)} @ {CommonBodeDefinitions.ProcessWatcherStartLockId} -> {nameof(GlobalSystemEvent.Raise)}", nameof(BoardInit));
                new GlobalSystemEvent(CommonBodeDefinitions.ProcessWatcherStartLockId).Raise();
            }

            if (!string.IsNullOrEmpty(parameter.WriteSerialNumber))
            {
                // The authorization code is required before the TPM is touched; its ASCII bytes
                // serve as the handle.
                if (string.IsNullOrEmpty(parameter.TpmAuthorizationCode))
                {
                    throw new ArgumentException("TPM authorization code not defined!");
                }
                var tpmHandle = Encoding.ASCII.GetBytes(parameter.TpmAuthorizationCode);
                var tpmCheck = new TpmBode500();
                // Logs the current serial from the TPM next to the new one before anything is
                // written.
                Log.Write(() => string.Format(Resources.TpmCheck_WriteNewSerial, tpmCheck.ReadSerial(), parameter.WriteSerialNumber), nameof(BoardInit));
                // ClearAndWriteSerial is set before the data, so ReadWriteSerial clears and
                // rewrites instead of only reading.
                tpmCheck.ClearAndWriteSerial = true;
                tpmCheck.SetSerialNumberData(parameter.WriteSerialNumber);

                // A true result means the serial changed; the message asks for a reboot, but
                // nothing reboots here.
                if (tpmCheck.ReadWriteSerial(tpmHandle))
                {
                    Log.Write(() => Resources.TpmCheck_SerialChangedReboot, nameof(BoardInit));
                }
                // Disposed and returned, so no later option runs in the same call.
                tpmCheck.Dispose();
                Log.Write(() => string.Format(Resources.General_End, nameof(BoardInit)), nameof(BoardInit));
                return;
            }

            
            // Both the access token and the URL are checked before the TPM creates a key, so a
            // missing parameter leaves the TPM unchanged.
            if (!string.IsNullOrEmpty(parameter.GenerateOkiCertificateForSerialnumber))
            {
                if (string.IsNullOrEmpty(parameter.OkiAccessToken))
                {
                    throw new ArgumentException("OKI access token parameter not set!");
                }

                if (string.IsNullOrEmpty(parameter.OkiUrl))
                {
                    throw new ArgumentException("OKI URL parameter not set!");
                }
                
             

                var serialNumber = parameter.GenerateOkiCertificateForSerialnumber;
                var tpm = new TpmBode500();
                // The key pair is created in the TPM together with the CSR that is later sent to
                // the certificate service.
                var csrString = tpm.CreateKeyAndCertificateSigningRequest(serialNumber, parameter.OkiUrl);

                // we sign our own challenge to be able to verify the signature
                const string challenge = "challenge";
                // Round trip test of the TPM key: a signature over known data must verify before
                // any certificate is requested.
                var data = Encoding.UTF8.GetBytes(challenge);
                var signature = tpm.CreateSignatureFromData(data);
                var valid = tpm.VerifySignatureOverData(data, signature);
                if (valid)
                {
                    Log.Write(() => LogMessages.LogInfo_SignatureValid, nameof(BoardInit));
                }
                else
                {
                    Log.Write(() => LogMessages.LogInfo_SignatureInvalid, nameof(BoardInit), LogLevel.ErrorLogs);
                    throw new Exception("Signature functionality checking failed!");
                }

                // modify the data that we signed, and check if the test is failing now as expected.
                var modifiedData = data;
                // modifiedData refers to the same array as data; the first byte 'c' (0x63) becomes
                // 'd' (0x64), so the old signature must no longer match.
                modifiedData[0]++; // off by one
                valid = tpm.VerifySignatureOverData(modifiedData, signature);
                // A signature that still verifies after the change means verification is broken,
                // so the run stops with an exception.
                if (valid)
                {
                    Log.Write(() => "Signature valid but it should be invalid!", nameof(BoardInit), LogLevel.ErrorLogs);
                    throw new Exception("Signature functionality checking failed!");
                }
                Log.Write(() => "Signature is invalid as expected!", nameof(BoardInit));

                var accessToken = parameter.OkiAccessToken;
                // The full CSR goes into the log; it contains only the public part of the key.
                Log.Write(() => $"Requesting certificate from {parameter.OkiUrl}. CSR: {csrString}", nameof(BoardInit));
                // The certificate is requested with the URL, token, CSR and serial, and stored at
                // the device certificate PEM path.
                tpm.GetCertificateFromOki(parameter.OkiUrl, accessToken, csrString, serialNumber, CommonBodeDefinitions.DeviceCertificateFilePem);

                return;
            }

            if (!string.IsNullOrEmpty(parameter.SetUsbMacAddress))
            {
                // TryParse leaves the out value null on a bad string, which is what the null check
                // below catches.
                PhysicalAddress.TryParse(parameter.SetUsbMacAddress, out var physicalAddress);
                if (physicalAddress == null)
                {
                    Log.Write(() => "USB-MAC address has an invalid format!", nameof(BoardInit), LogLevel.ErrorLogs);
                    return;
                }
                // lets write the value to a file
                File.WriteAllText(CommonBodeDefinitions.UsbMacAddressFile, parameter.SetUsbMacAddress);
                // additionally write it to uboot
                UbootEnvironmentVariable.SetUsbMacAddress(parameter.SetUsbMacAddress);
                // The address is kept both in the file and in the U-Boot environment.
                Log.Write(() => "Set USB MAC address to " + parameter.SetUsbMacAddress, nameof(BoardInit)); 
            }

            if (!string.IsNullOrEmpty(parameter.SetEth0MacAddress))
            {
                // Same check as for USB: a null result from TryParse means an invalid format and
                // ends the run.
                PhysicalAddress.TryParse(parameter.SetEth0MacAddress, out var physicalAddress);
                if (physicalAddress == null)
                {
                    Log.Write(() => "ETH0-MAC address has an invalid format!", nameof(BoardInit), LogLevel.ErrorLogs);
                    return;
                }
                // lets write the value to a file
                File.WriteAllText(CommonBodeDefinitions.Eth0MacAddressFile, parameter.SetEth0MacAddress);
                // additionally write it to uboot
                UbootEnvironmentVariable.SetEth0MacAddress(parameter.SetEth0MacAddress);
                // The new ETH0 address is stored both in the file and in the U-Boot environment
                // before this log line.
                Log.Write(() => "Set ETH0 MAC address to " + parameter.SetEth0MacAddress, nameof(BoardInit), LogLevel.ErrorLogs);
            }

            if (!string.IsNullOrEmpty(parameter.SetUsbIpAddress))
            {
                // TryParse leaves bodeIpAddress null on a bad string, which ends the run.
                IPAddress.TryParse(parameter.SetUsbIpAddress, out var bodeIpAddress);
                if (bodeIpAddress == null)
                {
                    Log.Write(() => "USB-IP address has an invalid format!", nameof(BoardInit), LogLevel.ErrorLogs);
                    return;
                }
                var bytes = bodeIpAddress.GetAddressBytes();
                // compute a matching class C network address
                if (bytes[3] % 4 != 2)
                {
                    throw new ArgumentException("The Bode 500 during production is expected to be the second client IP in a /30 subnet!");
                }
                // assume, its the network address. Minus one, the pc address
                bytes[3]--;
                IPAddress pcIpAddress = new IPAddress(bytes);
                const string subnetMask = "255.255.255.252";
                UsbNetwork.ChangeUsbIpSettings(parameter.SetUsbIpAddress, pcIpAddress.ToString(), subnetMask);

                // if a setting file is already present in the file system, we need to regenerate it
                if (File.Exists(CommonBodeDefinitions.DeviceSettingsFile))
                {
                    // An existing settings file is rebuilt from the new USB addresses; without one
                    // nothing is regenerated here.
                    UsbNetwork.CheckAndReconfigureIpSettings(false);
                }
                // The new addresses take effect only after a reboot.
                Log.Write(() => $"Set USB IP address of Bode to {bodeIpAddress}, PC: {pcIpAddress}, Subnet-Mask: {subnetMask}. Please Reboot to apply new settings!", nameof(BoardInit));
            }

            if (!string.IsNullOrEmpty(parameter.WriteProductionDate))
            {
                // The date is only checked for format; the original string, not the parsed value,
                // is what gets written.
                if(!DateTime.TryParse(parameter.WriteProductionDate, out var sanityCheckProductionDate))
                {
                    throw new ArgumentException("Parameter was not a valid production date!");
                }

                if (string.IsNullOrEmpty(parameter.TpmAuthorizationCode))
                {
                    throw new ArgumentException("TPM authorization code not defined!");
                }

                // this date is not generated, but provided by the user.
                // so when a fallback for the production date is required, we must abort because we cannot decide on our own which date should be fallback.
                var tpmCheck = new TpmBode500();
                // A date that cannot be read or parsed from the TPM counts as unset.
                string productionDateString;
                try
                {
                    productionDateString = tpmCheck.ReadProductionDate();
                    var sanityCheckProductionDateFromTpm = DateTime.Parse(productionDateString);
                }
                catch (Exception)
                {
                    // Written only when the TPM has no readable date, so an existing date is never
                    // overwritten; then the run ends.
                    Log.Write(() => "Production date is not already set in TPM. Setting it now...", nameof(BoardInit), LogLevel.WarningLogs);
                    var tpmHandle = Encoding.ASCII.GetBytes(parameter.TpmAuthorizationCode);
                    tpmCheck.WriteProductionDate(parameter.WriteProductionDate, tpmHandle);
                    return;
                }
                // if the above statement succeeds, the date is already written to our TPM.
                // the intention of this program if called with the option "--writeproductiondate" is to write the configured production date to the TPM (which sadly only has rudimentary non-volatile storage)
                // so inform the user that we have a problem.
                Log.Write(() => "Production date already set to " + productionDateString + ". Exiting.", nameof(BoardInit));
            }

            // Shows the serial, disposes the TPM and ends the run.
            if (parameter.ShowTpmSerial)
            {
                var tpm = new TpmBode500();
                tpm.ShowSerial();
                tpm.Dispose();
                return;
            }

            // Reads and logs the SOM information, then ends the run.
            if (parameter.ReadSomInfo)
            {
                Eeprom.ReadSomInfo();
                return;
            }

            if (parameter.GetUsbPdConfig)
            {
                // The memory is printed as Base64, the same format that SetUsbPdConfig reads back.
                var nvmData = UsbPd.ReadNvmData();
                var hex = Convert.ToBase64String(nvmData);
                Console.WriteLine("NVM data:");
                Console.WriteLine(hex);
                return;
            }

            if (!string.IsNullOrEmpty(parameter.SetUsbPdConfig))
            {
                // Invalid Base64 throws FormatException; valid input must also match the chip's
                // memory size exactly.
                var nvmData = Convert.FromBase64String(parameter.SetUsbPdConfig);
                if (nvmData.Length != CommonBode500Definitions.UsbPdChipNvMemorySize)
                {
                    throw new ArgumentException($"{nameof(parameter.SetUsbPdConfig)} has invalid length! Expected {CommonBode500Definitions.UsbPdChipNvMemorySize}, actual {nvmData.Length}. Expecting it as base64-string.");
                }
                // Only a buffer of the full memory size is written, then the run ends.
                UsbPd.WriteNvmData(nvmData);
                return;
            }

            if (parameter.TestResetPin)
            {
                // TestResetPin ends the process itself, so no later option runs after it.
                TestResetPin();
            }

            if (parameter.RunDeviceTests)
            {
                // TPM part of the device tests: lists its properties and shows the serial.
                Log.Write(() => Resources.TpmCheck_Header, nameof(BoardInit));
                var tpmCheck = new TpmBode500();
                tpmCheck.ListProperties();
                tpmCheck.ShowSerial();
                tpmCheck.Dispose();
            }

            // Runs after the TPM part: temperature, clock, then the FPGA command and status
            // interfaces.
            if (parameter.RunDeviceTests)
            {
                // gets values from the linux file system. Readonly Access.
                TemperatureCheck.RunTest();
                ClockCheck.ShowDateTime();
                var fpga = new FpgaCheck();
                await fpga.CheckCommandSpiAndQspi().ConfigureAwait(false);
                fpga.CheckStatusSpi();
                fpga.Dispose();
            }

            if (parameter.ClearTpm)
            {
                // Clears the TPM and reports it on the console.
                var tpm = new TpmBode500();
                tpm.ClearTpm();
                Console.WriteLine("Cleared TPM.");
            }
        }

        /// <summary>
        /// Cancel is left false, so the process still ends after the message.
        /// </summary>
        private static void CancelKeyHandler(object? sender, ConsoleCancelEventArgs e)
        {
            Console.WriteLine(Resources.ProgramEnd_CancelKey);
        }

        /// <summary>
        /// Runs on unload, for example on SIGTERM, logging the end and removing the PID file.
        /// </summary>
        private static void SigTermEventHandler(AssemblyLoadContext obj)
        {
            Log.Write(() => string.Format(Resources.General_End, nameof(BoardInit)), nameof(BoardInit));
            DeletePidFile();
        }

        /// <summary>
        /// Writes the process id into the PID file, replacing an existing file.
        /// </summary>
        private static void CreatePidFile()
        {
            int id = Environment.ProcessId;
            string appName = Process.GetCurrentProcess().ProcessName;

            Log.Write(() => string.Format(Resources.ProgramRun, appName, id), nameof(BoardInit));
            using var fileStream = new StreamWriter(CommonBodeDefinitions.BoardInitPidFile);
            fileStream.WriteLine(id);
        }

        /// <summary>
        /// Errors are only printed, since this also runs inside the unload handler, where an
        /// exception would not be handled.
        /// </summary>
        private static void DeletePidFile()
        {
            // now remove the pid-file, so systemd check for daemon running would fail
            try
            {
                if (File.Exists(CommonBodeDefinitions.BoardInitPidFile))
                {
                    File.Delete(CommonBodeDefinitions.BoardInitPidFile);
                }
            }
            catch (IOException ioex)
            {
                Console.WriteLine(ioex.Message);
            }
            catch (UnauthorizedAccessException uaex)
            {
                Console.Write("Current user is not allowed to delete the pid-file. Exception: " + uaex.Message);
            }
        }

        private static void TestResetPin()
        {
            Console.Write(Resources.PressReset);
            // Opens the reset pin as an input; the using ends its ownership when the method
            // leaves.
            var gpioDriver = new EmbeddedGpioController();
            using EmbeddedGpioPin resetPin = gpioDriver.LogAndOpenPin(4, 11, PinMode.Input, "RealRestPin");
            var sw = new Stopwatch();
            sw.Start();
            using CancellationTokenSource cancelMeasurement = new CancellationTokenSource(millisecondsDelay: 60000);
            // Waits until the pin reads high or 60 seconds pass, whichever comes first.
            while (resetPin.Value != PinValue.High && !cancelMeasurement.IsCancellationRequested)
            {
                // no need to poll this, since its only a debugging command
                ThreadTools.WaitOne();
            }
            // The elapsed time shows how long the wait lasted, about 60 seconds when the pin never
            // went high.
            sw.Stop();
            Console.Write($"ResetPin: {resetPin.Value} - {sw.Elapsed}");
            Console.Write(string.Format(Resources.General_End, nameof(BoardInit)));
            DeletePidFile();
            // Exits with code 0 whether or not the pin went high.
            Environment.Exit(0);
        }

        private static void ShowDebugInfo()
        {
        }

        private static void InitFpga()
        {
            // The device type is set before the FpgaCheck is created.
            CommonBodeDefinitions.SetDeviceType(Tools.Common.Devices.DeviceType.Bode500);
            var fpga = new FpgaCheck();
            fpga.InitBodeDevice();
            // Already programmed firmware is left as it is; file rights are set only after new
            // programming.
            if (fpga.FirmwareAlreadyProgrammed())
            {
                Log.Write(() => Resources.General_AlreadyProgramed, nameof(BoardInit));
            }
            else
            {
                fpga.ProgramFirmware();
                FileAccess.SetUserRightsForFilesAndFolders();
            }
            fpga.Dispose();
        }

        /// <summary>
        /// Needs a programmed FPGA, so it runs only after fpgaInitTask has finished, with its own
        /// FpgaCheck instance.
        /// </summary>
        private static void SetLedColor()
        {
            var fpga = new FpgaCheck();
            fpga.InitBodeDevice();
            fpga.SetDeviceLedColorFormSettings();
            fpga.Dispose(); 
        }

        private static async Task Rauc_MarkSlotAsGoodAsync()
        {
            // Marks the slot only when a RAUC process is running; otherwise an error is logged and
            // nothing is marked.
            var processes = Process.GetProcessesByName(Bode500ProcessNames.Rauc);
            if(processes.Length != 0)
            {
                await RaucDBus.ConnectAsync().ConfigureAwait(false);
                // The first element of the result is ignored; only the message is logged after
                // disconnecting.
                var (_, Message) = await RaucDBus.MarkAsync("good").ConfigureAwait(false);
                RaucDBus.Disconnect();
                Log.Write(() => "Marking the startup slot done: " + Message, nameof(BoardInit));
            }
            else
            {
                Log.Write(() => "RAUC service not running", nameof(BoardInit), LogLevel.ErrorLogs);
            }
        }
    }
}
