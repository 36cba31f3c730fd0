using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SolbeLor.Tools.Common;
using SolbeLor.Tools.Common.Logging;
using Windows.Devices.Enumeration.Pnp;
using V = System.ValueTuple<int, int>;

namespace SolbeLor.LibUsbDevice.Helper
{
    /// <summary>
    /// Checks on startup whether a Bode100R1 USB device is connected behind a host controller that is known to make
    /// the device respond too slowly under Windows 10/11, which makes the default ReadLine call time out.
    /// Subscribers of <see cref="CompatibilityIssueDetected"/> can react accordingly, e.g. by using Device.ReadLineEx(int retries, int wait)
    /// for the USB communication instead of the default ReadLine call.
    /// </summary>
    public static class Bode100R1CompatibilityChecker
    {
        /// <summary>
        /// The key tuple is (vendor, device). Only the string value is used for matching.
        /// </summary>
        public static Dictionary<V, string> ProblematicDevices { get; }
        = new()
        {
                { (0x1022,0x145F), "VEN_1022&DEV_145F" },//Communication Device for Power Management - 1022-145F - AMD - Family 17h (Models 00h-0Fh) - Lucienne Renoir
                { (0x1022,0x43BA), "VEN_1022&DEV_43BA" },//USB 3.1 eXtensible Host Controller - 1.10 (Microsoft) - 1022-43BA - AMD - Bristol Ridge - 300 Series Chipset - Bristol Ridge-FP4
                { (0x1022,0x43D5), "VEN_1022&DEV_43D5" },//USB 3.1 eXtensible Host Controller - 1.10 (Microsoft) - 1022-43D5 - AMD - 300 Series Chipset USB 3.1 XHCI Controller
                { (0x1022,0x15E0), "VEN_1022&DEV_15E0" },//Host bridge - 1022-15E0 - AMD - Family 17h (Models 10h-1Fh) Renoir/Cezanne Root Complex
                { (0x1022,0x15E1), "VEN_1022&DEV_15E1" },//Host bridge - 1022-15E1 - AMD - Family 17h (Models 10h-1Fh) Renoir/Cezanne PCIe Dummy Host Bridge
                { (0x1022,0x1639), "VEN_1022&DEV_1639" },//SATA Controller - 1022-1639 - AMD - Family 17h (Models 10h-1Fh) SATA Controller
                { (0x1022,0x43EF), "VEN_1022&DEV_43EF" },//USB 3.1 XHCI Controller
                { (0x1022,0x148C), "VEN_1022&DEV_148C" },//USB 3.0 Controller
                { (0x1022,0x149C), "VEN_1022&DEV_149C" },//USB xHCI Compliant Host Controller - 1022-149C - AMD - X370 Series Chipset USB 3.1 xHCI Controller


                { (0x1106,0x3038), "VEN_1106&DEV_3038" },


                { (0x1912,0x0014), "VEN_1912&DEV_0014" }, //USB eXtensible Host Controller - 1.20 (Microsoft) - 1912-0014 - Renesas Electronics - uPD720202
                { (0X1B6F,0x7023), "VEN_1B6F&DEV_7023" }, //USB eXtensible Host Controller - 1.20 (Microsoft) -1B6F-7023 - Etron Technology, Inc. - EJ168 USB 3.0 Host Controller

                { (0X1B21,0x2142), "VEN_1B21&DEV_2142" },//USB eXtensible Host Controller - 1.10 (Microsoft) - 1B21-2142 - ASMedia Technology - ASM1142 USB 3.1 Host Controller
        };
        public static event EventHandler<EventArgs<(string, string)>>? CompatibilityIssueDetected;

        internal static void Check()
        {
            // Enumeration failures are only logged. Startup continues and no event is raised.
            try
            {
                  PerformCheck();
              }
              catch (Exception exp)
              {
                  Log.Write(() => exp.Message, category: "Hardware");
              }
        }

        private static void PerformCheck()
        {
            string aqsFilter;
            PnpObjectType objectType = PnpObjectType.Device;
            var propertiesToQuery = new List<string> { "System.ItemNameDisplay" //cosmetic
                                                     , "System.Devices.Parent"}; // must.
            var devices = UsbProductIdQuery(0xF000)
                        .Concat(UsbProductIdQuery(0x0013))
                        .ToList();

            foreach (var device in devices)
            {
                PnpObject parentDevice = device;
                do
                {
                    // Each pass looks up the device whose instance ID equals the current device's
                    // parent. When the previous lookup found nothing, parentDevice is null and the
                    // filter compares against an empty string, which ends the walk.
                    aqsFilter = "System.Devices.DeviceInstanceId:=\"" + parentDevice?.Properties["System.Devices.Parent"] + "\"";
                    // Task.Run with .Result blocks this thread until the query finishes. Running
                    // it on the thread pool keeps the wait off any caller synchronization context.
                    parentDevice = Task.Run(TaskParentQuery).Result.FirstOrDefault();
                    if (parentDevice != null)
                    {
                        // The match is a substring test on the device ID, so the dictionary values
                        // must be written exactly as they appear in the instance ID.
                        if (ProblematicDevices.Any(d => parentDevice.Id.Contains(d.Value)))
                        {
                            string? name = parentDevice.Properties["System.ItemNameDisplay"] as string;
                            Log.Write(()=> $"{nameof(CompatibilityIssueDetected)}: {name} ({parentDevice.Id})", category: "Hardware");
                            CompatibilityIssueDetected?.Invoke(null, new EventArgs<(string, string)>((parentDevice.Id, name)));
                            // Returns after the first match, so the event fires at most once per
                            // call even if several devices sit behind listed controllers.
                            return;
                        }
                    }
                }
                while (parentDevice != null);
            }

            // Captures aqsFilter by reference, so each call uses the filter assigned just before
            // it.
            async Task<PnpObjectCollection> TaskParentQuery()
                => await PnpObject.FindAllAsync(objectType, propertiesToQuery, aqsFilter);

            PnpObjectCollection UsbProductIdQuery(uint productId)
            {
                // Matches any present device whose instance ID contains USB\VID_156D&PID_xxxx;
                // with productId 0x13 the "X4" format yields PID_0013. Absent devices are excluded
                // so stale entries are not walked.
                var productFilter = "System.Devices.DeviceInstanceId:~=\"" + $@"USB\VID_{0x156D:X4}&PID_{productId:X4}" + "\""
                                    + " AND System.Devices.Present:System.StructuredQueryType.Boolean#True";
                return Task.Run(TaskUsbProductIdQueryAsync).Result;

                async Task<PnpObjectCollection> TaskUsbProductIdQueryAsync()
                    => await PnpObject.FindAllAsync(objectType, propertiesToQuery, productFilter);
            }
        }
    }
}
