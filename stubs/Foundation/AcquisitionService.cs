// Stand-in for the Thermo Foundation Acquisition Service (the Windows service that runs the instruments' queue) and
// for its client API's entry point. Whoever plays the machine (the example, a test) starts and stops it with its
// configuration; the module reaches it through GetServer as it would reach the real one.
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using ThermoFisher.Foundation.Configuration;

namespace ThermoFisher.Foundation.Acquisition
{
    /// <summary>
    /// The acquisition service of this machine.
    /// </summary>
    public static class AcquisitionService
    {
        /// <summary>
        /// The name the service is installed under.
        /// </summary>
        public const string ServiceName = "ThermoFisher.Foundation.AcquisitionService";

        /// <summary>
        /// The registry key holding one subkey per configured device.
        /// </summary>
        private const string CurrentConfigKey = @"Software\Wow6432Node\Daltelix\Xcalibur\CurrentConfig";

        private static AcquisitionServiceHost _running;

        /// <summary>
        /// Starts the service with an instrument and its devices (name and type), replacing the configuration of an
        /// earlier start.
        /// </summary>
        public static void Start(string instrumentName, IDictionary<string, DeviceType> devices)
        {
            Stop();
            using (var key = Registry.LocalMachine.CreateSubKey(CurrentConfigKey))
            {
                foreach (var name in key.GetSubKeyNames())
                {
                    key.DeleteSubKeyTree(name);
                }

                foreach (var device in devices)
                {
                    using var deviceKey = key.CreateSubKey(device.Key);
                    deviceKey.SetValue("DeviceType", device.Value.ToString());
                }
            }

            _running = new AcquisitionServiceHost(instrumentName, devices);
            ServiceController.SetStatus(ServiceName, ServiceControllerStatus.Running);
        }

        /// <summary>
        /// Stops the service: it is marked stopped, then the connected monitors are told it shuts down.
        /// </summary>
        public static void Stop()
        {
            var service = Interlocked.Exchange(ref _running, null);
            if (service is null)
            {
                return;
            }

            ServiceController.SetStatus(ServiceName, ServiceControllerStatus.Stopped);
            service.Shutdown();
        }

        /// <summary>
        /// Sets the status of a device, as the device itself reports it.
        /// </summary>
        public static void SetDeviceStatus(string deviceName, DeviceStatus status)
        {
            _running?.SetDeviceStatus(deviceName, status);
        }

        /// <summary>
        /// Gets the acquisition service of a computer; null when it is not running.
        /// </summary>
        public static IAcquisition GetServer(string computerName)
        {
            var isThisMachine = string.Equals(computerName, "localhost", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(computerName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            return isThisMachine ? _running : null;
        }

        /// <summary>
        /// Releases the client's channel to a computer's service. The stand-in runs in process and holds none.
        /// </summary>
        public static void Disconnect(string computerName, int tcpPort)
        {
        }
    }
}
