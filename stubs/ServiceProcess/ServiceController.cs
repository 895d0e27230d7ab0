// Stand-in for System.ServiceProcess.ServiceController, the client of the Windows service control manager. Mono's own
// throws NotImplementedException on Linux. Services are known by name; one that was never started is stopped.
using System.Collections.Generic;

namespace System.ServiceProcess
{
    /// <summary>
    /// The status of a service.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    /// <summary>
    /// Reads the status of a service of this machine.
    /// </summary>
    public class ServiceController : IDisposable
    {
        private static readonly Dictionary<string, ServiceControllerStatus> Statuses = new Dictionary<string, ServiceControllerStatus>();

        private readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
            Refresh();
        }

        public ServiceControllerStatus Status { get; private set; }

        public void Refresh()
        {
            lock (Statuses)
            {
                Status = Read(_name);
            }
        }

        /// <summary>
        /// Waits until the service has the given status.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            lock (Statuses)
            {
                while (Read(_name) != desiredStatus)
                {
                    Threading.Monitor.Wait(Statuses);
                }
            }

            Refresh();
        }

        public void Dispose()
        {
        }

        private static ServiceControllerStatus Read(string name) => Statuses.TryGetValue(name, out var status) ? status : ServiceControllerStatus.Stopped;

        /// <summary>
        /// Sets the status of a service, as the service control manager does when it starts or stops it.
        /// </summary>
        internal static void SetStatus(string name, ServiceControllerStatus status)
        {
            lock (Statuses)
            {
                Statuses[name] = status;
                Threading.Monitor.PulseAll(Statuses);
            }
        }
    }
}
