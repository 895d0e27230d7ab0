using System.Diagnostics.CodeAnalysis;
using ThermoFisher.Foundation.Acquisition;

namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    /// <summary>
    /// Extensions for <see cref="DeviceOperatingMode"/>
    /// </summary>
    [ExcludeFromCodeCoverage]
    [SuppressMessage("StyleCopPlus.StyleCopPlusRules", "SP2101:MethodMustNotBeTooLong", Justification = "This is a 1:1 mapping")]
    public static class DeviceOperatingModeExtensions
    {
        /// <summary>
        /// Option value for the sample calibration mix mode
        /// </summary>
        private const int SampleCalibrationMixMode = 1;

        /// <summary>
        /// Option value for the sample calibration mode
        /// </summary>
        private const int SampleCalibrationMode = 2;

        /// <summary>
        /// Converts the specified system option.
        /// </summary>
        /// <param name="systemOption">The system options from the Service Contracts <see cref="ThermoFisher.Foundation.Configuration.SystemSettings"/>.</param>
        /// <returns>
        /// Value for <see cref="IDevices.IDevice.DeviceOperatingModes" />
        /// </returns>
        public static DeviceOperatingMode ToDeviceOperatingMode(this int systemOption)
        {
            // Only the option values 1 and 2 select a calibration mode. Every other value,
            // including 0 and negatives, falls back to SampleAcquisition, so an unrecognised
            // option never fails the conversion.
            switch (systemOption)
            {
                case SampleCalibrationMixMode:
                return DeviceOperatingMode.SampleCalibrationMix;
                case SampleCalibrationMode:
                    return DeviceOperatingMode.SampleCalibration;
                default:
                    return DeviceOperatingMode.SampleAcquisition;
            }
        }
    }
}
