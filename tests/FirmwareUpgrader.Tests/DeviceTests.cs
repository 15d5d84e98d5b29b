using DeviceNet.Devices;
using DeviceStandIn;
using GCHawkFirmwareUpgrader.Devices;
using GCHawkFirmwareUpgrader.Models;
using GCHawkFirmwareUpgrader.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The DEVICENET_DEVICES setting is process-wide, so tests that set it must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareUpgrader.Tests
{
    public class DeviceTests : IDisposable
    {
        private readonly List<DeviceServer> servers = new List<DeviceServer>();

        public void Dispose()
        {
            servers.ForEach(s => s.Stop());
        }

        /// <summary>
        /// The default version matches the current version the view models are built with below.
        /// </summary>
        private static DeviceServer Device(string serial, string version = "1.1.0.23", bool isDev = false, UInt16 errorCode = 0)
        {
            return new DeviceServer("UC00-AAA", serial, "UC00 " + serial, version, isDev, errorCode);
        }

        /// <summary>
        /// Starts the stand-ins on free ports, points the setting at them and builds the device
        /// manager as MainViewModel does.
        /// </summary>
        private DeviceManagerService Start(params DeviceServer[] devices)
        {
            servers.AddRange(devices);
            // Port 0 lets the OS choose a free port, and Start returns the port it bound. The
            // setting is a semicolon-separated list of host:port entries.
            Environment.SetEnvironmentVariable("DEVICENET_DEVICES", string.Join(";", devices.Select(d => "127.0.0.1:" + d.Start(0))));
            return new DeviceManagerService(new DeviceManager(Enumerable.Empty<IMtpDeviceFinder>(), new NetDeviceFinder(new IPEndPoint[0])));
        }

        /// <summary>
        /// Waits out the service's two-second throttle, then refreshes.
        /// </summary>
        private static IDevice[] Refresh(DeviceManagerService service)
        {
            // The extra 100 ms is a margin over the two-second throttle.
            Thread.Sleep(2100);
            service.Refresh();
            return service.Devices.ToArray();
        }

        [Fact]
        public async Task ScanListsDevicesWithVersionAndDevFlag()
        {
            DeviceServer dev = Device("0002", "1.1.0.30", isDev: true);
            DeviceManagerService service = Start(Device("0001"), dev);
            // This refresh falls inside the throttle window after construction, so it finds
            // nothing.
            service.Refresh();
            Assert.Empty(service.Devices);

            IDevice[] devices = Refresh(service);
            Assert.Equal(new[] { "0001", "0002" }, devices.Select(d => d.DeviceInfo.SerialNumber));
            Assert.All(devices, d => Assert.True(d.Tcp.IsConnected));
            Assert.Equal("1.1.0.23", (await DeviceViewModel.TcpGetVersion(devices[0])).ToString());
            Assert.Equal("1.1.0.30", (await DeviceViewModel.TcpGetVersion(devices[1])).ToString());
            Assert.False(await DeviceViewModel.TcpIsDev(devices[0]));
            Assert.True(await DeviceViewModel.TcpIsDev(devices[1]));

            dev.Stop();
            Assert.Equal(new[] { "0001" }, Refresh(service).Select(d => d.DeviceInfo.SerialNumber));
        }

        /// <summary>
        /// The first code is reported in a form other than its plain number; the second is reported
        /// as the number itself.
        /// </summary>
        [Theory]
        [InlineData(305, "C05")]
        [InlineData(2700, "2700")]
        public async Task ResetStateReadsErrorsAndGoesIdle(int errorCode, string errors)
        {
            DeviceManagerService service = Start(Device("0001", errorCode: (UInt16)errorCode));
            // Failed and 35 are set first so that the reset to Idle and 0 can be seen.
            DeviceViewModel dvm = new DeviceViewModel(Refresh(service)[0], "1.1.0.23", false, service)
            { CalibrationStatus = DeviceCalibrationStatus.Failed, Progress = 35 };

            await dvm.ResetState();

            Assert.Equal(errors, dvm.Errors);
            Assert.Equal(DeviceCalibrationStatus.Idle, dvm.CalibrationStatus);
            Assert.Equal(0, dvm.Progress);
        }

        [Fact]
        public async Task InstallFWBootsTheShippedFirmware()
        {
            DeviceManagerService service = Start(Device("0001"));
            DeviceViewModel dvm = new DeviceViewModel(Refresh(service)[0], "1.1.0.23", false, service);

            await dvm.InstallFW(FirmwareConstants.FWConfig, FirmwareConstants.FWData, FirmwareConstants.DevFWData);

            Assert.Equal(DeviceCalibrationStatus.Succeeded, dvm.CalibrationStatus);
            Assert.Equal(100, dvm.Progress);
            Assert.Equal("1.2.0.5", dvm.FWVersion);
            // A fresh scan reads the version from the device rather than from the view model.
            Assert.Equal("1.2.0.5", (await DeviceViewModel.TcpGetVersion(Refresh(service).Last())).ToString());
        }

        [Fact]
        public async Task InstallFWOnAnUnreachableDeviceFails()
        {
            DeviceServer server = Device("0001");
            DeviceManagerService service = Start(server);
            DeviceViewModel dvm = new DeviceViewModel(Refresh(service)[0], "1.1.0.23", false, service);
            // The server stops after the view model is built, so the failure comes during the
            // install.
            server.Stop();

            await Assert.ThrowsAnyAsync<Exception>(() => dvm.InstallFW(FirmwareConstants.FWConfig, FirmwareConstants.FWData, FirmwareConstants.DevFWData));
            Assert.Equal(DeviceCalibrationStatus.Failed, dvm.CalibrationStatus);
        }

        [Fact]
        public void ProdBuildRefusesDevDevicesWithoutDevUpdateFile()
        {
            DeviceManagerService service = Start(Device("0001"), Device("0002", isDev: true));
            IDevice[] devices = Refresh(service);

            Assert.True(new DeviceViewModel(devices[0], "1.1.0.23", false, service).IsSelectable());
            // The package holds no dev firmware, so a dev-flagged device cannot be selected.
            Assert.False(new DeviceViewModel(devices[1], "1.1.0.23", true, service).IsSelectable());
        }
    }
}
