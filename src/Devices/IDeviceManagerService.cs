using DeviceNet.Devices;
using System.Collections.ObjectModel;

namespace GCHawkFirmwareUpgrader.Devices
{
    public interface IDeviceManagerService
    {
        ReadOnlyCollection<IDevice> Devices { get; }

        void Refresh();
    }
}
