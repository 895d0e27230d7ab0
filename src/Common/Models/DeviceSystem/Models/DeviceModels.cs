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

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the text of the status.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the device status.
        /// </summary>
        public DeviceStatus DeviceStatus { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device is an autosampler.
        /// </summary>
        public bool IsAutosampler { get; set; }

        /// <summary>
        /// Gets or sets the device type.
        /// </summary>
        public DeviceType DeviceType { get; set; }
    }

    /// <summary>
    /// An instrument and its devices.
    /// </summary>
    public class InstrumentModelInfo
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the devices.
        /// </summary>
        public DeviceDetailStatus[] Devices { get; set; }
    }

    /// <summary>
    /// The acquisition system: its server and instruments.
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// Gets the server name.
        /// </summary>
        public string ServerName { get; private set; } = string.Empty;

        /// <summary>
        /// Gets the default instrument name.
        /// </summary>
        public string DefaultInstrumentName { get; private set; } = string.Empty;

        /// <summary>
        /// Gets the instruments.
        /// </summary>
        public List<InstrumentModelInfo> Instruments { get; private set; } = new List<InstrumentModelInfo>();

        /// <summary>
        /// Sets the server and its instruments.
        /// </summary>
        /// <param name="serverName">The server name.</param>
        /// <param name="defaultInstrumentName">The default instrument name.</param>
        /// <param name="instruments">The instruments.</param>
        public void Initialize(string serverName, string defaultInstrumentName, List<InstrumentModelInfo> instruments)
        {
            ServerName = serverName;
            DefaultInstrumentName = defaultInstrumentName;
            Instruments = instruments;
        }
    }
}
