/*
 * Wraps a DeviceManager so its device list can be read at any time while rediscovery runs at most
 * once per two-second window.
 */
using DeviceNet.Devices;
using System;
using System.Collections.ObjectModel;
using System.Net.Sockets;

namespace GCHawkFirmwareUpgrader.Devices
{
    public class DeviceManagerService : IDeviceManagerService
    {
        private readonly DeviceManager devMan;

        private DateTime lastRefreshTime;

        public ReadOnlyCollection<IDevice> Devices
        {
            get { return devMan.Devices; }
        }

        public DeviceManagerService(DeviceManager deviceManager)
        {
            devMan = deviceManager;
            lastRefreshTime = DateTime.UtcNow;
        }

        public void Refresh()
        {
            // The clock starts at construction. With construction at t=0, a call at t=1.5 s does
            // nothing and one at t=2.5 s refreshes; after that, the next call that refreshes comes
            // after t=4.5 s.
            if ((DateTime.UtcNow - lastRefreshTime).TotalSeconds > 2)
            {
                devMan.Refresh();
                lastRefreshTime = DateTime.UtcNow;
            }
        }
    }
}
