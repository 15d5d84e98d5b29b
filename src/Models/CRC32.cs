namespace GCHawkFirmwareUpgrader.Models
{
    static class CRC32
    {
        /// <summary>
        /// Size in bytes of a CRC-32 value.
        /// </summary>
        internal const int SizeOfCRC = sizeof(uint);
    }
}
