// Stands in for the device maker's TCP channel library, which no registry serves. It talks to a
// device over TCP in frames of: command UInt16, payload length Int32 (both little-endian), payload.
using DeviceNet.Messaging;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DeviceNet.Channels.Net
{
    public interface ITcpNetworkChannel
    {
        IPAddress IpAddress { get; }
    }

    public class TcpNetworkChannel : ITcpNetworkChannel
    {
        private const int ExpectTimeoutMs = 10000;
        private readonly object exchangeLock = new object();
        private TcpClient client;

        internal TcpNetworkChannel(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
        }

        internal IPEndPoint EndPoint { get; }
        public IPAddress IpAddress => EndPoint.Address;

        /// <summary>
        /// A socket that polls readable with nothing to read has been closed by the other side.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                Socket socket = client?.Client;
                return socket != null && socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
        }

        public void Connect()
        {
            if (IsConnected)
            { return; }
            Disconnect();
            client = new TcpClient();
            client.Connect(EndPoint);
        }

        public void Disconnect()
        {
            client?.Close();
            client = null;
        }

        /// <summary>
        /// Frames of other commands that arrive first, such as late replies, are skipped.
        /// </summary>
        public Task<NetworkMessage> SendReceiveAsync(Message message, UInt16 responseCommand, int timeoutMs)
        {
            return Task.Run(() =>
            {
                lock (exchangeLock)
                {
                    NetworkStream stream = client.GetStream();
                    using (BinaryWriter writer = new BinaryWriter(new MemoryStream()))
                    {
                        writer.Write(message.Command);
                        writer.Write(message.Payload.Length);
                        writer.Write(message.Payload);
                        byte[] frame = ((MemoryStream)writer.BaseStream).ToArray();
                        stream.Write(frame, 0, frame.Length);
                    }

                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    while (true)
                    {
                        byte[] header = Read(6, deadline);
                        byte[] payload = Read(BitConverter.ToInt32(header, 2), deadline);
                        UInt16 command = BitConverter.ToUInt16(header, 0);
                        if (command == responseCommand)
                        { return new NetworkMessage(new Message(command, payload)); }
                    }
                }
            });
        }

        public Task<string> SendExpectAsync(string text, string expect = ".")
        {
            return SendExpectAsync(Encoding.ASCII.GetBytes(text), expect);
        }

        /// <summary>
        /// Returns all text received until it matches the expect pattern.
        /// </summary>
        public Task<string> SendExpectAsync(byte[] data, string expect = ".")
        {
            return Task.Run(() =>
            {
                lock (exchangeLock)
                {
                    client.GetStream().Write(data, 0, data.Length);
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(ExpectTimeoutMs);
                    StringBuilder received = new StringBuilder();
                    while (!Regex.IsMatch(received.ToString(), expect))
                    { received.Append(Encoding.ASCII.GetString(Read(1, deadline))); }
                    return received.ToString();
                }
            });
        }

        private byte[] Read(int count, DateTime deadline)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int left = Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                if (!client.Client.Poll(left * 1000, SelectMode.SelectRead))
                { throw new TimeoutException(); }
                int n = client.GetStream().Read(buffer, read, count - read);
                if (n == 0)
                { throw new EndOfStreamException(); }
                read += n;
            }
            return buffer;
        }
    }
}
