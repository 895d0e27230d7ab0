/*
 * Turns acquisition device status records into the service's DeviceDetailStatus model and maps
 * each DeviceStatus value to a display label. ConvertDeviceStatusInfoToDeviceModelInfo calls
 * GetDeviceStateString for the Status text, so a status value outside the listed cases makes the
 * whole conversion throw.
 */
namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Common.Models.DeviceSystem.Models;

    using ThermoFisher.Foundation.Acquisition;
    using ThermoFisher.Foundation.Configuration;

    [ExcludeFromCodeCoverage]
    public static class DeviceStatusExtensions
    {
        /// <summary>
        /// Returns null for a null input. Otherwise it copies the name, description, device type
        /// and raw status, and keeps the source record itself in AcqDeviceStatus. IsAutosampler is
        /// true only when DeviceType equals Autosampler.
        /// </summary>
        public static DeviceDetailStatus ConvertDeviceStatusInfoToDeviceModelInfo(this DeviceStatusInfo device)
        {
            if (device == null)
            {
                return null;
            }

            return new DeviceDetailStatus
            {
                AcqDeviceStatus = device,
                Description = device.Description,
                Status = device.Status.GetDeviceStateString(),
                DeviceStatus = device.Status,
                Name = device.Name,
                IsAutosampler = device.DeviceType == DeviceType.Autosampler,
                DeviceType = device.DeviceType
            };
        }

        /// <summary>
        /// Multiword states are split with spaces, e.g. ReadyToDownload becomes "Ready To
        /// Download", but PostRun stays "PostRun" and StandBy becomes "Standby".
        /// </summary>
        public static string GetDeviceStateString(this DeviceStatus state)
        {
            switch (state)
            {
                case DeviceStatus.StandBy:
                    return "Standby";
                case DeviceStatus.Off:
                    return "Off";
                case DeviceStatus.Initializing:
                    return "Initializing";
                case DeviceStatus.Downloading:
                    return "Downloading";
                case DeviceStatus.Running:
                    return "Running";
                case DeviceStatus.PostRun:
                    return "PostRun";
                case DeviceStatus.Error:
                    return "Error";
                case DeviceStatus.Busy:
                    return "Busy";
                case DeviceStatus.ReadyToDownload:
                    return "Ready To Download";
                case DeviceStatus.PreparingForRun:
                    return "Preparing For Run";
                case DeviceStatus.ReadyForRun:
                    return "Ready For Run";
                case DeviceStatus.WaitingForContactClosure:
                    return "Waiting For Contact Closure";
                case DeviceStatus.NotConnected:
                    return "Not Connected";
                case DeviceStatus.ServerFailed:
                    return "Server Failed";
                case DeviceStatus.LampWarmup:
                    return "Lamp Warmup";
                case DeviceStatus.NotReady:
                    return "Not Ready";
                case DeviceStatus.DirectControl:
                    return "Direct Control";
                // Any value not listed above, such as an integer cast to DeviceStatus, raises
                // ArgumentOutOfRangeException rather than yielding a label.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
