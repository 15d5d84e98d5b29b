// Stands in for the device, which is hardware and is not rebuilt: a TCP server on 127.0.0.1 that
// answers the upgrader's device commands from its own state. A frame is a command UInt16, a
// payload length Int32 (both little-endian) and the payload; a reply carries the command | 0x1000.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIn
{
    public class DeviceServer
    {
        private const int RestartMs = 5000;
        private readonly object stateLock = new object();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly string model;
        private readonly string serial;
        private readonly string friendlyName;
        private readonly bool isDev;
        private readonly UInt16 errorCode;
        private byte[] version;
        private TcpListener listener;
        private int port;

        /// <summary>
        /// version is "a.b.c.d"; it is kept in the layout of the version reply, as an image's
        /// first eight bytes carry it.
        /// </summary>
        public DeviceServer(string model, string serial, string friendlyName, string version, bool isDev, UInt16 errorCode)
        {
            this.model = model;
            this.serial = serial;
            this.friendlyName = friendlyName;
            this.isDev = isDev;
            this.errorCode = errorCode;
            uint[] fields = version.Split('.').Select(uint.Parse).ToArray();
            this.version = Reply(w => { w.Write(fields[0] << 24 | fields[1] << 16 | fields[2]); w.Write(fields[3]); });
        }

        /// <summary>
        /// Listens on 127.0.0.1 at the port (0 takes a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            this.port = port;
            Listen();
            return this.port;
        }

        /// <summary>
        /// Closes the listener and every connection.
        /// </summary>
        public void Stop()
        {
            lock (stateLock)
            {
                listener?.Stop();
                listener = null;
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        private void Listen()
        {
            TcpListener newListener = new TcpListener(IPAddress.Loopback, port);
            newListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            newListener.Start();
            port = ((IPEndPoint)newListener.LocalEndpoint).Port;
            lock (stateLock)
            { listener = newListener; }
            new Thread(() => Accept(newListener)) { IsBackground = true }.Start();
        }

        private void Accept(TcpListener acceptListener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = acceptListener.AcceptTcpClient();
                    lock (stateLock)
                    { clients.Add(client); }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    UInt16 command = reader.ReadUInt16();
                    byte[] payload = reader.ReadBytes(reader.ReadInt32());
                    byte[] reply = Answer(command, payload);
                    if (reply == null)
                    { continue; }
                    byte[] frame = Reply(w => { w.Write((UInt16)(command | 0x1000)); w.Write(reply.Length); w.Write(reply); });
                    client.GetStream().Write(frame, 0, frame.Length);
                    if (command == 0x214 && reply[0] == 1)
                    { Restart(payload.Skip(1 + payload[0]).ToArray()); }
                }
            }
            catch (Exception)
            {
                // The connection was closed.
            }
            finally
            {
                client.Close();
                lock (stateLock)
                { clients.Remove(client); }
            }
        }

        private byte[] Answer(UInt16 command, byte[] payload)
        {
            switch (command)
            {
                case 0x201: // identify
                    return Reply(w => { w.Write(model); w.Write(serial); w.Write(friendlyName); });
                case 0x203: // get version
                    lock (stateLock)
                    { return version; }
                case 0x240: // get device status: bit 0 of byte 40 is the dev flag
                    byte[] status = new byte[41];
                    status[40] = (byte)(isDev ? 1 : 0);
                    return status;
                case 0x225: // get calibration status
                    return Reply(w => { w.Write((byte)(errorCode != 0 ? 1 : 0)); w.Write(errorCode); });
                case 0x214: // send file: [name length][name][image], accepted when the image carries a version
                    return new byte[] { (byte)(payload.Length > 0 && payload.Length >= 1 + payload[0] + 8 ? 1 : 0) };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Drops every connection, refuses new ones for a while, then boots the image, reporting
        /// the version its first eight bytes carry.
        /// </summary>
        private void Restart(byte[] image)
        {
            Stop();
            Thread.Sleep(RestartMs);
            lock (stateLock)
            { version = image.Take(8).ToArray(); }
            Listen();
        }

        private static byte[] Reply(Action<BinaryWriter> write)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memStream))
                {
                    write(writer);
                }
                return memStream.ToArray();
            }
        }
    }
}
