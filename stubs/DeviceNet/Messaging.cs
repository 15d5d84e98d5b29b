// Stands in for the device maker's messaging library, which no registry serves: a message is a
// command number and its payload bytes.
using System;

namespace DeviceNet.Messaging
{
    public class Message
    {
        public Message(UInt16 command, byte[] payload = null)
        {
            Command = command;
            Payload = payload ?? new byte[0];
        }

        public UInt16 Command { get; }
        public byte[] Payload { get; }
    }

    public class NetworkMessage
    {
        internal NetworkMessage(Message message)
        {
            Message = message;
        }

        public Message Message { get; }
    }
}
