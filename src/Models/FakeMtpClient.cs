/*
 * Placeholder MTP channel: every operation and property accessor throws NotSupportedException, and
 * only disposal succeeds. MainViewModel registers it as the MTP client factory and passes no MTP
 * device finders to the device manager.
 */
using System;
using ChannelsNet;
using ChannelsNet.Mtp;
using CommonNet.Interop;

namespace GCHawkFirmwareUpgrader.Models
{
    public class FakeMtpClient : IMTPChannel
    {
        /// <summary>
        /// Set on the first Dispose; nothing else is held or released.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Code that probes the channel state, even IsConnected, gets an exception rather than
        /// false.
        /// </summary>
        public bool IsConnected => throw new NotSupportedException();

        public string ConnectionInfo
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public void Connect()
        {
            throw new NotSupportedException();
        }

        public HResult ContentExists(string filename, out bool found)
        {
            throw new NotSupportedException();
        }

        public HResult DeleteContent(string filename)
        {
            throw new NotSupportedException();
        }

        public void Disconnect()
        {
            throw new NotSupportedException();
        }

        public string[] GetDeviceIds()
        {
            throw new NotSupportedException();
        }

        public MTPResponseCode GetLastResponseCode()
        {
            throw new NotSupportedException();
        }

        public HResult RetrieveData(string filename, out byte[] data)
        {
            throw new NotSupportedException();
        }

        public HResult RetrieveObject(uint command, uint object_id, out byte[] object_buffer)
        {
            throw new NotSupportedException();
        }

        public HResult SendData(Guid content, Guid format, byte[] data, string filename)
        {
            throw new NotSupportedException();
        }

        public HResult SendObject(uint command, uint object_id, byte[] object_buffer)
        {
            throw new NotSupportedException();
        }

        #region IDisposable Support
        /// <summary>
        /// The disposing flag is ignored and repeat calls do nothing. There is no finalizer, so
        /// this runs only through Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
