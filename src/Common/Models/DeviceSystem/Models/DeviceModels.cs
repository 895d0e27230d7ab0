using System.Collections.Generic;
using ThermoFisher.Foundation.Acquisition;
using ThermoFisher.Foundation.Configuration;

namespace Thermo.Xcalibur.Common.Models.DeviceSystem.Models
{
    /// <summary>
    /// The status of a device.
    /// </summary>
    public class DeviceDetailStatus
    {
        /// <summary>
        /// Gets or sets the status as the acquisition service reported it.
        /// </summary>
        public object AcqDeviceStatus { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the text of the status.
        /// </summary>
        public string Status { get; set; }

        public DeviceStatus DeviceStatus { get; set; }

        public bool IsAutosampler { get; set; }

        public DeviceType DeviceType { get; set; }
    }

    /// <summary>
    /// An instrument and its devices.
    /// </summary>
    public class InstrumentModelInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public DeviceDetailStatus[] Devices { get; set; }
    }

    /// <summary>
    /// The acquisition system: its server and instruments.
    /// </summary>
    public class SystemInfo
    {
        public string ServerName { get; private set; } = string.Empty;

        public string DefaultInstrumentName { get; private set; } = string.Empty;

        public List<InstrumentModelInfo> Instruments { get; private set; } = new List<InstrumentModelInfo>();

        public void Initialize(string serverName, string defaultInstrumentName, List<InstrumentModelInfo> instruments)
        {
            ServerName = serverName;
            DefaultInstrumentName = defaultInstrumentName;
            Instruments = instruments;
        }
    }
}
