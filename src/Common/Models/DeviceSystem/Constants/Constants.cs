namespace Thermo.Xcalibur.Common.Models.DeviceSystem.Constants
{
    /// <summary>
    /// The operating mode of a device.
    /// </summary>
    public enum DeviceOperatingModeEnum
    {
        Online,
        Offline,
        Simulation,
    }

    /// <summary>
    /// The state of the acquisition service.
    /// </summary>
    public enum AcquisitionServiceState
    {
        Invalid,
        Running,
        Pause,
        Abort,
        Shutdown,
    }
}
