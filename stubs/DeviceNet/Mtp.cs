// Stands in for the device maker's MTP channel and interop libraries, which no registry serves.
// Only the types that the project's FakeMtpClient names; nothing in the project calls their members.
using System;

namespace ChannelsNet
{
    public interface IMTPChannel : IDisposable
    {
    }
}

namespace ChannelsNet.Mtp
{
    public enum MTPResponseCode
    {
    }
}

namespace CommonNet.Interop
{
    public enum HResult
    {
    }
}
