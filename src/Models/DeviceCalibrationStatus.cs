namespace GCHawkFirmwareUpgrader.Models
{
    public enum DeviceCalibrationStatus
    {
        Idle,
        Calibrating,
        Succeeded,
        Failed
    }
}
