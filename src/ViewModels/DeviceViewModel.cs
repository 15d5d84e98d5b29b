/*
 * Wraps one networked device for the UI and drives its firmware upgrade over TCP. InstallFW sends
 * the firmware file, then InstallFWRestart waits for the reboot, polls until the device answers
 * again and reads back its version, which must match the configured main version. Each device call
 * is a request/response pair of command codes, with a reply parsed from its payload by a
 * BinaryReader. The bindable properties publish status, progress, version and errors to the view.
 * IsSelectable tells the main window which devices may be picked, based on the embedded firmware
 * configuration.
 */
using DeviceNet.Channels.Net;
using DeviceNet.Devices;
using DeviceNet.Messaging;
using GCHawkFirmwareUpgrader.Devices;
using GCHawkFirmwareUpgrader.Models;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace GCHawkFirmwareUpgrader.ViewModels
{
    public partial class DeviceViewModel : ViewModelBase
    {
        public DeviceViewModel(IDevice device, string version, bool isDev, IDeviceManagerService devManService)
        {
            log = Log.ForContext<DeviceViewModel>();

            this.devManService = devManService;
            Device = device;

            FWVersion = version;
            IsDev = isDev;
            // Set on the field rather than the property, so no change notification fires during
            // construction.
            errors = string.Empty;
            CalibrationStatus = DeviceCalibrationStatus.Idle;
            // The label is the model number and serial number joined by a space.
            DisplayName = Device.DeviceInfo.ModelNumber + " " + Device.DeviceInfo.SerialNumber;
        }

        public async Task ResetState()
        {
            CalibrationStatus = DeviceCalibrationStatus.Idle;
            Progress = 0;

            // The error query runs over TCP with a 500 ms timeout, and any failure propagates to
            // the caller after status and progress have already been reset.
            Errors = await DeviceViewModel.TcpGetErrors(Device).ConfigureAwait(false);
        }

        public async Task InstallFW(FirmwareConfig fwConfig, byte[] fwData, byte[] devFwData)
        {
            try
            {
                Progress = 0;
                CalibrationStatus = DeviceCalibrationStatus.Calibrating;

                log.Information("[" + DisplayName + "] Updating Firmware");
                TivaVersion tivaVersion = new TivaVersion(fwConfig.MainVersion);

                log.Information("[" + DisplayName + "] Sending firmware");
                // Developer boards get the developer image and file name only when each is
                // configured; otherwise they fall back to the standard firmware and file name.
                byte[] fileData = IsDev && devFwData != null ? devFwData : fwData;
                string fileName = IsDev && fwConfig.DevUpdateFileName != null ? fwConfig.DevUpdateFileName : fwConfig.FileName;
                if (!await DeviceViewModel.TcpSendFile(Device, fileName, fileData).ConfigureAwait(false))
                {
                    throw new Exception("Device refused the firmware file!");
                }
                // The send phase accounts for the first 35 percent, and the bar jumps to 100 only
                // after the rebooted device reports the expected version.
                Progress = 35;

                log.Information("[" + DisplayName + "] Calling InstallFWRestart");
                TivaVersion version = await InstallFWRestart().ConfigureAwait(false);
                log.Information("[" + DisplayName + "] Restarted, firmware version " + (version?.ToString() ?? "NULL"));
                // A null version or any difference from the configured MainVersion counts as a
                // failed install.
                if (version == null || version.Compare(tivaVersion) != 0)
                {
                    throw new Exception("Failed to install FW!");
                }

                Progress = 100;
                log.Information("[" + DisplayName + "] Finished with firmware version " + (version?.ToString() ?? "NULL"));
                FWVersion = version?.ToString() ?? FWVersion;
                if (version == null || version.Compare(tivaVersion) != 0)
                {
                    throw new Exception("Failed to install FW!");
                }

                CalibrationStatus = DeviceCalibrationStatus.Succeeded;
            }
            catch (Exception ex)
            {
                log.Debug(ex, "[" + DisplayName + "] Failed firmware install");
                // Every failure is recorded as Failed for the UI and then rethrown, so the caller
                // still sees the exception.
                CalibrationStatus = DeviceCalibrationStatus.Failed;
                throw;
            }
        }

        private async Task<TivaVersion> InstallFWRestart()
        {
            Stopwatch sw = new Stopwatch();
            TivaVersion returnValue = null;

            // Wait for device to restart
            await Task.Delay(60000).ConfigureAwait(false);

            // Close the TCP connection before waiting for the device to come back
            try
            {
                Device.Tcp.Disconnect();
            }
            catch (Exception ex)
            {
                log.Debug(ex, "[" + DisplayName + "] Failed to disconnect TCP");
            }

            log.Information("[" + DisplayName + "] Waiting for device to boot up");
            sw.Start();
            // Polls for up to 360 seconds with a one-second pause after each failed attempt. An
            // attempt refreshes the device manager, reconnects and reads the version, and the
            // first attempt with no exception ends the loop.
            while (sw.ElapsedMilliseconds < 360000)
            {
                try
                {
                    devManService.Refresh();
                    log.Information("[" + DisplayName + "] Connecting over TCP");
                    Device.Tcp.Connect();
                    log.Information("[" + DisplayName + "] GetVersionData - 1");
                    returnValue = await DeviceViewModel.TcpGetVersion(Device).ConfigureAwait(false);
                    returnValue = await DeviceViewModel.TcpGetVersion(Device).ConfigureAwait(false);
                    break;
                }
                catch
                {
                    log.Information("[" + DisplayName + "] Exception waiting for boot up");
                }
                log.Information("[" + DisplayName + "] Waiting 1 second");
                await Task.Delay(1000).ConfigureAwait(false);
            }

            // try to reconnect over TCP
            try
            {
                // Reached whether the loop succeeded or timed out, so a connect failure here is
                // only logged.
                Device.Tcp.Connect();
            }
            catch (Exception ex)
            {
                log.Debug(ex, "[" + DisplayName + "] Failed to connect to TCP");
            }

            try
            {
                returnValue = await DeviceViewModel.TcpGetVersion(Device).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.Debug(ex, "[" + DisplayName + "] Failed to final GetVersionData");
                // The last version read is the deciding check: if it fails, the method throws,
                // even if a read inside the loop succeeded.
                throw new Exception("Failed to GetVersionData() after reboot");
            }

            return returnValue;
        }

        private static async Task<bool> TcpSendFile(IDevice device, string fileName, byte[] fwData)
        {
            byte[] payload;
            using (MemoryStream memStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memStream))
                {
                    byte[] fileNameData = Encoding.ASCII.GetBytes(fileName);
                    // The payload is a one-byte name length, the ASCII file name, then the raw
                    // firmware bytes. For example, a 6-character name gives 1 + 6 + N bytes.
                    writer.Write((byte)fileNameData.Length);
                    writer.Write(fileNameData);
                    writer.Write(fwData);
                    payload = memStream.ToArray();
                }
            }

            const UInt16 SendFileCmd = 0x214;
            const UInt16 SendFileCmdResponse = 0x1214;

            // Firmware transfers get a 120-second timeout, whereas the query commands below use
            // 500 ms.
            NetworkMessage response = await device.Tcp.SendReceiveAsync(new Message(SendFileCmd, payload), SendFileCmdResponse, 120000).ConfigureAwait(false);
            // Success means the reply's first payload byte is 1, and an empty reply counts as
            // refusal.
            return response.Message.Payload.Length >= 1 && response.Message.Payload[0] == 1;
        }

        private static async Task<string> TcpGetErrors(IDevice device)
        {
            const UInt16 GetCalibrationStatusCmd = 0x225;
            const UInt16 GetCalibrationStatusCmdResponse = 0x1225;

            NetworkMessage response = await device.Tcp.SendReceiveAsync(new Message(GetCalibrationStatusCmd), GetCalibrationStatusCmdResponse, 500).ConfigureAwait(false);
            using (MemoryStream memStream = new MemoryStream(response.Message.Payload))
            {
                using (BinaryReader reader = new BinaryReader(memStream))
                {
                    System.Collections.Generic.List<string> returnValue = new System.Collections.Generic.List<string>(17);

                    // The reply starts with a flag byte and then a little-endian 16-bit code. At
                    // most one error string is produced, and the result is empty when the flag is
                    // zero.
                    bool hasErrors = reader.ReadByte() >= 1;
                    UInt16 individualErrors = reader.ReadUInt16();
                    if (hasErrors)
                    {
                        // Codes from 100 to 2699 become a letter plus two digits: 305 gives err 3
                        // and ch 5, and char 3 + 64 is 'C', so the text is "C05". Codes below 100
                        // or from 2700 up are shown as plain numbers.
                        if (individualErrors >= 100 && individualErrors < 2700)
                        {
                            int err = individualErrors / 100;
                            int ch = individualErrors - (err * 100);

                            char errChar = (char)(err + 64);
                            returnValue.Add(errChar.ToString() + ch.ToString("00"));
                        }
                        else
                        {
                            returnValue.Add(individualErrors.ToString());
                        }
                    }

                    return string.Join(", ", returnValue);
                }
            }
        }

        internal static async Task<TivaVersion> TcpGetVersion(IDevice device)
        {
            const UInt16 GetVersionDataCmd = 0x203;
            const UInt16 GetVersionDataCmdResponse = 0x1203;

            NetworkMessage response = await device.Tcp.SendReceiveAsync(new Message(GetVersionDataCmd), GetVersionDataCmdResponse, 500).ConfigureAwait(false);
            TivaVersion returnValue = new TivaVersion();
            using (MemoryStream memStream = new MemoryStream(response.Message.Payload))
            {
                using (BinaryReader reader = new BinaryReader(memStream))
                {
                    // The first little-endian word packs the major version in its top byte, the
                    // minor in the next byte and the release in the low 16 bits. For example,
                    // 0x0102000A gives 1.2.10, and a second 32-bit word carries the build.
                    uint value = reader.ReadUInt32();
                    returnValue.Major = (UInt16)((value >> 24) & 0xFF);
                    returnValue.Minor = (UInt16)((value >> 16) & 0xFF);
                    returnValue.Release = (UInt16)(value & 0xFFFF);
                    returnValue.Build = reader.ReadUInt32();
                }
            }

            return returnValue;
        }

        internal static async Task<bool> TcpIsDev(IDevice device)
        {
            const UInt16 GetDeviceStatusCmd = 0x240;
            const UInt16 GetDeviceStatusCmdResponse = 0x1240;

            NetworkMessage response = await device.Tcp.SendReceiveAsync(new Message(GetDeviceStatusCmd), GetDeviceStatusCmdResponse, 500).ConfigureAwait(false);
            using (MemoryStream memStream = new MemoryStream(response.Message.Payload))
            {
                using (BinaryReader reader = new BinaryReader(memStream))
                {
                    reader.ReadBytes(40); // skip the first 40 bytes
                    var status = reader.ReadByte(); // the lowest bit of the next byte is the dev flag
                    return (status & 0x01) != 0;
                }
            }
        }

        internal bool IsSelectable()
        {
            // Outside the "Prod" build configuration, every device can be selected.
            if (FirmwareConstants.FWConfig.BuildConfiguration != "Prod")
            {
                return true;
            }

            // In Prod, a developer board can be selected only when the configuration names a
            // developer update file. The main window deselects any device for which this returns
            // false.
            if (IsDev && FirmwareConstants.FWConfig.DevUpdateFileName == null)
            {
                return false;
            }

            return true;
        }

        private readonly ILogger log;
        private readonly IDeviceManagerService devManService;

        private string displayName;
        private string fwVersion;
        private bool isDev;
        private DeviceCalibrationStatus calibrationStatus;
        private bool isSelected;
        private int progress;
        private string errors;

        public override string DisplayName
        {
            get => displayName;
            // Each setter below raises PropertyChanged on every assignment, even when the value is
            // unchanged.
            protected set { displayName = value; OnPropertyChanged(nameof(DisplayName)); }
        }
        public string FWVersion
        {
            get => fwVersion;
            set { fwVersion = value; OnPropertyChanged(nameof(FWVersion)); }
        }
        public bool IsDev
        {
            get => isDev;
            set { isDev = value; OnPropertyChanged(nameof(IsDev)); }
        }
        public DeviceCalibrationStatus CalibrationStatus
        {
            get => calibrationStatus;
            set { calibrationStatus = value; OnPropertyChanged(nameof(CalibrationStatus)); }
        }
        public bool IsSelected
        {
            get => isSelected;
            set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
        public int Progress
        {
            get => progress;
            set { progress = value; OnPropertyChanged(nameof(Progress)); }
        }
        public string Errors
        {
            get => errors;
            set { errors = value; OnPropertyChanged(nameof(Errors)); }
        }
    }
}
