/*
 * Represents a network-reached analyzer as a device entry. It builds an identity key from serial
 * number and network address, asks the hardware once whether the device is in use, and hands
 * opening to RemoteDeviceManager only when it is free. Lock and Release do no local work. Clones
 * keep the cached in-use flag and current user. Firmware below a fixed minimum counts as needing
 * an upgrade.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using SolbeLor.BaseCommon;
using SolbeLor.BaseCommon.Enumerations;
using SolbeLor.BaseEngine;
using SolbeLor.BaseEngine.Interfaces;
using SolbeLor.BaseMidLayer.Interfaces;
using SolbeLor.Tools.Common.Logging;
using SolbeLor.VectorNetworkAnalysis.Communication.Helper;
using SolbeLor.VectorNetworkAnalysis.MidLayer.Devices;
using SolbeLor.VectorNetworkAnalysis.MidLayer;


namespace SolbeLor.VectorNetworkAnalysis.Communication.Client.Devices
{
    public class RemoteVnaDevice : VnaDevice
    {
        public override string Key { get; }

        private bool? isInUse;
        /// <summary>
        /// The hardware query runs only on the first read, and only if the constructor got no
        /// value; the result is then cached, so later changes on the device go unseen.
        /// </summary>
        public override bool IsInUse => isInUse ?? (isInUse = this.Hardware.IsRemoteDeviceInUse()).GetValueOrDefault();

        public RemoteVnaDevice(DeviceInformation info, VnaDeviceManager deviceManager = null, bool? isInUse = null, string currentUser = null) : base(
            info, deviceManager, 
			info.GetDeviceDescription(), info.GetDeviceColor(), null, DeviceStatus.Unknown)
        {
            this.Key = $"{info.SerialNumber}@{info.GetDeviceProtocolSchema()}://{info.GetDeviceIpAddress()}:{info.GetDeviceManagementHubPort()}";

            this.isInUse = isInUse;
            this.CurrentUser = currentUser;
        }
        public override bool Lock(string user)
        {
            return true;
        }

        public override void Release(bool forceRelease = false)
        {
        }
		public override bool IsUpgradeRequired()
		{
			return Hardware.FirmwareVersion < CommonBode500Definitions.MinimalBode500FirmwareVersion;
		}

		public override void OpenUpgradePage()
		{
			// 웹 브라우저에서 업그레이드 페이지 열기
			Process myProcess = new Process();
			// Shell execution lets the operating system open the URL with its default browser.
			myProcess.StartInfo.UseShellExecute = true;
			myProcess.StartInfo.FileName = $"{Hardware.GetDeviceProtocolSchema()}://{Hardware.GetDeviceIpAddress()}/config#configurationUploadSection";
			myProcess.Start();
		}
		
		public override IMeasurementTaskHandler Open(
			string user,
			Action<double> engineStatusCallback=null,
			Action<double> internalCalibrationStatusCallback=null,
			bool enforceProgramming = false,
			bool initializeInBackground = false,
			ITaskPipeline pipeline = null,
			LogSettingsData logData = null)
        {
            // The in-use check may query the hardware on the first call; a true result aborts the
            // open with InvalidOperationException.
            if (this.IsInUse)
                throw new InvalidOperationException(nameof(IsInUse));
            return RemoteDeviceManager.Open(this, user, engineStatusCallback, internalCalibrationStatusCallback, logData);
        }
        public override VnaDevice Clone(VnaDeviceManager manager)
        {
            return new RemoteVnaDevice(this.Hardware, manager, this.isInUse, this.CurrentUser);
        }
    }
}
