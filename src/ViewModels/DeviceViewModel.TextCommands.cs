/*
 * Installs firmware on a device over its text command protocol and holds helpers used around it:
 * device re-lookup, a byte decoder, a four-part version comparison and calibration event relays.
 * TcpInstallFW walks a fixed sequence of command and response steps on Device.Tcp, checks each
 * against STATUS_SUCCESS, and finally looks the device up again. Both RefreshDevice overloads find
 * the device through the shared device manager service by matching DeviceInfo. The calibration
 * handlers store the new status on the UI thread before re-raising the view-model events.
 */
using DeviceNet.Channels.Net;
using DeviceNet.Devices;
using GCHawkFirmwareUpgrader.Models;
using GCHawkFirmwareUpgrader.Properties;
using Serilog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GCHawkFirmwareUpgrader.ViewModels
{
    public partial class DeviceViewModel : ViewModelBase
    {
        public IDevice Device { get; set; }
        public string TivaVersion { get; }
        public string FriendlyName { get => Device.FriendlyName; } // UC00
        public string SerialNumber { get => Device.DeviceInfo.SerialNumber; } // 1234
        public string ModelNumber { get => Device.DeviceInfo.ModelNumber; } // UC00-AAA
        /// <summary>
        /// Throws InvalidCastException if Device.Tcp is not a TCP network channel.
        /// </summary>
        public string IpAddress { get => ((ITcpNetworkChannel)Device.Tcp).IpAddress.ToString(); }

        const string tivaVersionGetCommand = "R|VERSIONDETAIL|";
        /// <summary>
        /// Lazily captures the text after "Version:" and any following spaces, up to the next
        /// carriage return.
        /// </summary>
        const string tivaVersionGetResponseRegex = @".*? Version:\s*(.*?)\r";
        const string fwDataSendCommand = "P|FWDATA|";
        
        #region TivaControl
        /**************************************************
                        TIVA HELPER METHODS
         *************************************************/
        /*******************************************************
                        TIVA HELPER METHODS END
         *******************************************************/
        #endregion TivaControl

        #region CalibrateSelect

        #endregion //CalibrateSelect

        private void RefreshDevice()
        {
            // The service throttles this refresh, so within two seconds of the last one the list
            // stays as it was.
            devManService.Refresh();
            //most recently found
            IDevice device = devManService.Devices.LastOrDefault(p => p.DeviceInfo.Equals(Device.DeviceInfo));
            // With no match, the old Device is kept and no reconnect is tried.
            if (device == null)
            { return; }
            Device = device;
            device.Tcp.Connect();
        }

        /// <summary>
        /// Each step below succeeds only when its status field parses to exactly this value. A
        /// response without the expected field gives an empty group and a failed parse, which
        /// leaves the status at 0.
        /// </summary>
        const uint STATUS_SUCCESS = 1;

        private async Task<bool> TcpInstallFW(FirmwareConfig config, byte[] data, byte[] devFWData)
        {
            // The dev/prod flag selects DEV or PROD in the initiate command and is sent as True or
            // False in the data and write commands.
            bool tivaDev = await TcpIsDev(Device).ConfigureAwait(false);
            string response = await Device.Tcp.SendExpectAsync($"P|UPGRADE_INITIATE|{(tivaDev ? "DEV" : "PROD")}|", @"UPGRADE_INITIATE\|(\d+)\|").ConfigureAwait(false);
            string tivaStatus = System.Text.RegularExpressions.Regex.Match(response, @"UPGRADE_INITIATE\|(\d+)\|").Groups[1].ToString()?.Trim();
            uint initStatus = 0;
            uint.TryParse(tivaStatus, out initStatus);
            if (initStatus != STATUS_SUCCESS) //success - continue else - fail
            { log.Warning("Failed to initiate updater on device"); return false; }

            // A frame is an ASCII header followed by the raw bytes. For example, a 3000-byte image
            // with the flag off gives the header "P|FWDATA|False|3000|" and then the 3000 bytes.
            // str.Length serves as the header's byte count because ASCII encodes one byte per
            // character.
            string str = $"{fwDataSendCommand}{tivaDev}|{devFWData.Length}|";
            byte[] cmdData = new byte[str.Length + devFWData.Length];
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(str), 0, cmdData, 0, str.Length);
            Buffer.BlockCopy(devFWData, 0, cmdData, str.Length, devFWData.Length);
            response = await Device.Tcp.SendExpectAsync(cmdData, @"FWDATA\|(\d+)\|").ConfigureAwait(false);
            tivaStatus = System.Text.RegularExpressions.Regex.Match(response, @"FWDATA\|(\d+)\|").Groups[1].ToString()?.Trim();
            uint deviceStatus = 0;
            uint.TryParse(tivaStatus, out deviceStatus);
            if (deviceStatus != STATUS_SUCCESS)
            { log.Warning("Failed to upload dev FW to device"); return false; }

            // The developer image is sent and acknowledged before the main image, each in its own
            // frame.
            str = $"{fwDataSendCommand}{tivaDev}|{data.Length}|";
            cmdData = new byte[str.Length + data.Length];
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(str), 0, cmdData, 0, str.Length);
            Buffer.BlockCopy(data, 0, cmdData, str.Length, data.Length);
            //You have to Await the async data send to ensure proper sequencing
            response = await Device.Tcp.SendExpectAsync(cmdData, @"FWDATA\|(\d+)\|").ConfigureAwait(false);
            tivaStatus = System.Text.RegularExpressions.Regex.Match(response, @"FWDATA\|(\d+)\|").Groups[1].ToString()?.Trim();
            deviceStatus = 0;
            uint.TryParse(tivaStatus, out deviceStatus);
            if (deviceStatus != STATUS_SUCCESS)
            { log.Warning("Failed to upload FW to device"); return false; }

            // Config offsets: configAddress = 0x1F0 + 0x670 = 0x860 (2144), the name goes at 2158,
            // and the version at 2144 + 14 + 9 * 2 = 2176. The size goes at configAddress plus the
            // CRC size.
            uint updaterSize = 0x670; // from StellarisWare -> coreloader -> updater_uc00.c
            uint configAddress = 0x1F0 + updaterSize;
            // The stored size is the sum of both images, e.g. 3000 + 1000 = 4000.
            uint fileSize = (uint)data.Length + (uint)devFWData.Length;
            uint configNameLenChars = 8;
            uint configNameAddress = configAddress + 14;
            uint configVerAddress = configAddress + 14 + (1 + configNameLenChars) * 2;
            uint configVer = (uint)config.Version;

            // Addresses and values are sent as decimal text, e.g. "W|False|2176|5|" for version 5.
            response = await Device.Tcp.SendExpectAsync($"W|{tivaDev}|{configVerAddress}|{configVer}|").ConfigureAwait(false);
            tivaStatus = System.Text.RegularExpressions.Regex.Match(response, @"W\|(\d+)\|").Groups[1].ToString()?.Trim();
            deviceStatus = 0;
            uint.TryParse(tivaStatus, out deviceStatus);
            if (deviceStatus != STATUS_SUCCESS)
            { log.Warning("Failed to write FW version on device"); return false; }

            // PadRight pads to at least seven characters and never truncates, so a longer name
            // goes out whole. The name is sent inside double quotes.
            response = await Device.Tcp.SendExpectAsync($"W|{tivaDev}|{configNameAddress}|\"{config.FileName.PadRight((int)configNameLenChars - 1, ' ')}\"|").ConfigureAwait(false);
            tivaStatus = System.Text.RegularExpressions.Regex.Match(response, @"W\|(\d+)\|").Groups[1].ToString()?.Trim();
            deviceStatus = 0;
            uint.TryParse(tivaStatus, out deviceStatus);
            if (deviceStatus != STATUS_SUCCESS)
            { log.Warning("Failed to write FW filename on device"); return false; }

            response = await Device.Tcp.SendExpectAsync($"W|{tivaDev}|{configAddress + CRC32.SizeOfCRC}|{fileSize}|").ConfigureAwait(false);
            tivaStatus = System.Text.RegularExpressions.Regex.Match(response, @"W\|(\d+)\|").Groups[1].ToString()?.Trim();
            deviceStatus = 0;
            uint.TryParse(tivaStatus, out deviceStatus);
            if (deviceStatus != STATUS_SUCCESS)
            { log.Warning("Failed to write FW filesize on device"); return false; }

            //This should be last, after writing to config in flash
            response = await Device.Tcp.SendExpectAsync($"M|{(tivaDev ? "1" : "0")}|1|").ConfigureAwait(false);
            tivaStatus = System.Text.RegularExpressions.Regex.Match(response, @"M\|(\d+)\|").Groups[1].ToString()?.Trim();
            deviceStatus = 0;
            uint.TryParse(tivaStatus, out deviceStatus);
            if (deviceStatus != STATUS_SUCCESS)
            {
                log.Warning("Failed to run upgrade on device");
                return false;
            }

            // With no arguments, this call binds to the synchronous overload, because C# prefers a
            // candidate with no omitted optional parameters. That overload looks the device up
            // again and reconnects its TCP channel.
            RefreshDevice();
            return true;
        }

        //Backsort array (decodes string that is encoded by firmware)
        void Sort(byte[] data)
        {
            uint i;
            uint j;
            uint i32HalfCount;

            // Works in two in-place passes: the first reverses the array and the second swaps each
            // byte pair. [1,2,3,4] becomes [4,3,2,1] and then [3,4,1,2]. For an odd length such as
            // [1,2,3], the last byte stays unpaired: [3,2,1] and then [2,3,1].
            i32HalfCount = (uint)data.Length / 2;

            /* reverse the end */
            if (i32HalfCount != 0)
            {
                for (i = 0; i < i32HalfCount; i++)
                {
                    Byte i8Temp;

                    // j walks the first half from its middle outward and swaps each byte with its
                    // mirror; the walking order does not change the result.
                    j = (i32HalfCount - 1) - i;

                    i8Temp = data[j];
                    data[j] = data[(data.Length) - j - 1];
                    data[(data.Length) - j - 1] = i8Temp;
                }
            }

            /* Handle endian inversion */
            for (i = 0; i < data.Length / 2; i++)
            {
                Byte i8Temp;

                i8Temp = data[i * 2];
                data[i * 2] = data[i * 2 + 1];
                data[i * 2 + 1] = i8Temp;
            }
        }

        /// <summary>
        /// Members take the implicit values 0 to 4 in declaration order.
        /// </summary>
        enum DeviceFWUpdateStatus : uint
        {
            DEVICE_FW_UPDATE_STATUS_SUCCESS,
            DEVICE_FW_UPDATE_STATUS_NEED_VALIDATE,
            DEVICE_FW_UPDATE_STATUS_FILE_NOT_FOUND,
            DEVICE_FW_UPDATE_STATUS_INVALID_FILE,
            DEVICE_FW_UPDATE_STATUS_NO_FILE
        };

        public event EventHandler Calibrated;
        public event EventHandler Waiting;
        public event EventHandler Failed;

        /// <summary>
        /// Returns false with result 0 when either string is empty, has fewer than four dot parts,
        /// or a compared part is not an unsigned number. Otherwise it returns true with result set
        /// to 1, -1 or 0.
        /// </summary>
        private bool CompareVersion(string s1, string s2, out int result)
        {
            if (s1 == "" || s2 == "")
            { result = 0; return false; }

            string[] sa1 = s1.Split('.');
            string[] sa2 = s2.Split('.');

            if(sa1.Length < 4 || sa2.Length < 4) //expect version number in format  ##.##.#.####
            { result = 0; return false; }

            foreach (var si in Enumerable.Range(0,4))
            {
                log.Debug("Comparing element:" + si + ", s1 element:" + sa1[si] + ", s2 element:" + sa2[si]);
                if (UInt32.TryParse(sa1[si], out uint s1Val) && UInt32.TryParse(sa2[si], out uint s2Val))
                {
                    if (s1Val > s2Val)
                    { result = 1; return true; }
                    else if (s1Val < s2Val)
                    { result = -1; return true; }
                    else
                    { continue; }
                }
                else
                { result = 0; return false; }
            }

            result = 0;
            return true;
        }

        const int retryCount = 5;
        const int retryDelay = 1000;//ms
        /// <summary>
        /// Makes up to five attempts, each reporting its index 0 to 4 to the callback and then
        /// taking the last listed device with the same DeviceInfo and a connected channel. It reads
        /// the list without refreshing it and waits one second after each miss, including the
        /// fifth. After an exception it retries at once, and it throws once all five attempts fail,
        /// so a device that never reappears costs about five seconds.
        /// </summary>
        async Task RefreshDevice(Action<int> progressCallback = null)
        {
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    progressCallback?.Invoke(i);
                    var devs = devManService.Devices.Where(p => p.DeviceInfo.Equals(Device.DeviceInfo) && p.Tcp.IsConnected);
                    if (!devs.Any())
                    {
                        await Task.Delay(retryDelay).ConfigureAwait(false);
                        continue;
                    }

                    IDevice device = devs.Last();
                    this.Device = device;
                    return;
                }
                catch (Exception e) 
                {
                    log.Error($"Failed to refresh device due to {e.Message}");
                    continue;
                }
            }
            throw new Exception("Failed to refresh device after " + retryCount + " retries");
        }

        #region event handlers

        void device_CalibratedEvent(object sender, EventArgs e)
        {
            // Dispatcher.Invoke blocks until the UI thread has stored the status, so subscribers
            // raised next already see it. It needs a running Application.
            System.Windows.Application.Current.Dispatcher.Invoke(() => CalibrationStatus = DeviceCalibrationStatus.Succeeded);
            Calibrated?.Invoke(this, EventArgs.Empty);
        }

        void device_WaitingEvent(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => CalibrationStatus = DeviceCalibrationStatus.Idle);
            Waiting?.Invoke(this, EventArgs.Empty);
        }

        void device_FailedEvent(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => CalibrationStatus = DeviceCalibrationStatus.Failed);
            Failed?.Invoke(this, EventArgs.Empty);
        }

        #endregion //event handlers
    }
}
