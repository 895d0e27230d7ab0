using System;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Constants;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Models;
using Thermo.Xcalibur.Common.Models.Global;

namespace Thermo.Xcalibur.Common.Models.DeviceSystem.Events
{
    /// <summary>
    /// Base class of the events of the system monitor.
    /// </summary>
    public abstract class DeviceSystemEventArgsBase : EventArgs
    {
    }

    /// <summary>
    /// The status of a device changed.
    /// </summary>
    public class DeviceStatusChangedEventArgs : DeviceSystemEventArgsBase
    {
        /// <summary>
        /// Gets or sets the device status.
        /// </summary>
        public DeviceDetailStatus DeviceStatus { get; set; }
    }

    /// <summary>
    /// The state of the acquisition service changed.
    /// </summary>
    public class AcquisitionServiceStateChangedEventArgs : DeviceSystemEventArgsBase
    {
        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public AcquisitionServiceState State { get; set; }
    }

    /// <summary>
    /// The busy state of the acquisition changed.
    /// </summary>
    public class AcquisitionStateChangedEventArgs : DeviceSystemEventArgsBase
    {
        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public StatusStruct Status { get; set; }
    }
}
