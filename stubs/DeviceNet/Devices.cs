// Stands in for the device maker's device library, which no registry serves. Devices are looked
// for at the TCP end points that the DEVICENET_DEVICES setting lists ("host:port;host:port").
using ChannelsNet;
using DeviceNet.Channels.Net;
using DeviceNet.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;

namespace DeviceNet.Devices
{
    public interface IDevice
    {
        string FriendlyName { get; }
        DeviceInfo DeviceInfo { get; }
        TcpNetworkChannel Tcp { get; }
    }

    public class DeviceInfo
    {
        internal DeviceInfo(string modelNumber, string serialNumber)
        {
            ModelNumber = modelNumber;
            SerialNumber = serialNumber;
        }

        public string ModelNumber { get; }
        public string SerialNumber { get; }

        public override bool Equals(object obj)
        {
            return obj is DeviceInfo other && other.ModelNumber == ModelNumber && other.SerialNumber == SerialNumber;
        }

        public override int GetHashCode()
        {
            return (ModelNumber + "/" + SerialNumber).GetHashCode();
        }
    }

    class NetDevice : IDevice
    {
        public NetDevice(string friendlyName, DeviceInfo deviceInfo, TcpNetworkChannel tcp)
        {
            FriendlyName = friendlyName;
            DeviceInfo = deviceInfo;
            Tcp = tcp;
        }

        public string FriendlyName { get; }
        public DeviceInfo DeviceInfo { get; }
        public TcpNetworkChannel Tcp { get; }
    }

    public interface IMtpDeviceFinder
    {
    }

    public static class DeviceFactory
    {
        internal static Func<IMTPChannel> MtpClientFactory { get; private set; }

        public static void RegisterMtpClientFactory(Func<IMTPChannel> factory)
        {
            MtpClientFactory = factory;
        }
    }

    public class DeviceManager
    {
        private readonly List<IDevice> devices = new List<IDevice>();
        private readonly NetDeviceFinder netDeviceFinder;

        public DeviceManager(IEnumerable<IMtpDeviceFinder> mtpDeviceFinders, NetDeviceFinder netDeviceFinder)
        {
            this.netDeviceFinder = netDeviceFinder;
        }

        public ReadOnlyCollection<IDevice> Devices
        {
            get
            {
                lock (devices)
                { return devices.ToList().AsReadOnly(); }
            }
        }

        /// <summary>
        /// Keeps the connected devices, drops the others, and appends a device for each end point
        /// found anew, so after a restart the newest entry for a device is the last.
        /// </summary>
        public void Refresh()
        {
            lock (devices)
            {
                devices.RemoveAll(d => !d.Tcp.IsConnected);
                devices.AddRange(netDeviceFinder.Find(devices.Select(d => d.Tcp.EndPoint).ToList()));
            }
        }
    }

    public class NetDeviceFinder
    {
        private const UInt16 IdentifyCmd = 0x201;
        private const UInt16 IdentifyCmdResponse = 0x1201;
        private readonly IPEndPoint[] interfaceEndPoints;

        public NetDeviceFinder(IPEndPoint[] interfaceEndPoints)
        {
            this.interfaceEndPoints = interfaceEndPoints;
        }

        internal List<IDevice> Find(List<IPEndPoint> known)
        {
            List<IDevice> found = new List<IDevice>();
            string setting = Environment.GetEnvironmentVariable("DEVICENET_DEVICES") ?? string.Empty;
            foreach (string item in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = item.LastIndexOf(':');
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(item.Substring(0, colon)), int.Parse(item.Substring(colon + 1)));
                if (known.Contains(endPoint))
                { continue; }

                TcpNetworkChannel tcp = new TcpNetworkChannel(endPoint);
                try
                {
                    tcp.Connect();
                    Message reply = tcp.SendReceiveAsync(new Message(IdentifyCmd), IdentifyCmdResponse, 1000).Result.Message;
                    using (BinaryReader reader = new BinaryReader(new MemoryStream(reply.Payload)))
                    {
                        string model = reader.ReadString();
                        string serial = reader.ReadString();
                        found.Add(new NetDevice(reader.ReadString(), new DeviceInfo(model, serial), tcp));
                    }
                }
                catch (Exception)
                {
                    // Nothing answers at this end point now.
                    tcp.Disconnect();
                }
            }
            return found;
        }
    }
}
