// Stand-in for the Thermo Foundation Acquisition Service's client API (ThermoFisher.Foundation.*): the monitor that
// relays the service's notifications to a connected client.
using System;

namespace ThermoFisher.Foundation.Acquisition
{
    /// <summary>
    /// Relays the events of the acquisition service it is connected to.
    /// </summary>
    public class AcquisitionMonitor
    {
        private AcquisitionServiceHost _service;

        public event EventHandler<RunEventEventArgs> RunEventNotify;

        public event EventHandler<RunStateEventArgs> RunStateChanged;

        public event EventHandler<InstrumentEventArgs> SequenceListChanged;

        public event EventHandler<SequenceEventArgs> SequenceChanged;

        public event EventHandler<ServiceStateEventArgs> ServiceStateChanged;

        public event EventHandler<InstrumentEventArgs> Resumed;

        public event EventHandler<InstrumentEventArgs> Paused;

        public event EventHandler<DeviceStatusEventArgs> DeviceStatusChanged;

        public bool IsConnected => _service != null;

        /// <summary>
        /// Connects to the service, replacing an earlier connection.
        /// </summary>
        public bool Connect(IAcquisition acquisition, bool shouldThrowExceptionOnError)
        {
            Disconnect();
            if (acquisition is AcquisitionServiceHost service && service.IsRunning)
            {
                _service = service;
                service.AddMonitor(this);
                return true;
            }

            if (shouldThrowExceptionOnError)
            {
                throw new InvalidOperationException("The acquisition service is not running.");
            }

            return false;
        }

        public void Disconnect()
        {
            _service?.RemoveMonitor(this);
            _service = null;
        }

        internal void OnRunEvent(RunEventInfo info) => RunEventNotify?.Invoke(_service, new RunEventEventArgs { RunEvent = info });

        internal void OnRunState(RunStateInfo info) => RunStateChanged?.Invoke(_service, new RunStateEventArgs { RunState = info });

        internal void OnSequenceListChanged() => SequenceListChanged?.Invoke(_service, new InstrumentEventArgs());

        internal void OnSequenceChanged(Guid sequenceId) => SequenceChanged?.Invoke(_service, new SequenceEventArgs { SequenceId = sequenceId });

        internal void OnServiceState(ServiceStateEvent state) => ServiceStateChanged?.Invoke(_service, new ServiceStateEventArgs { ServiceStateEvent = state });

        internal void OnPaused(bool paused) => (paused ? Paused : Resumed)?.Invoke(_service, new InstrumentEventArgs());

        internal void OnDeviceStatus(DeviceStatusInfo info) => DeviceStatusChanged?.Invoke(_service, new DeviceStatusEventArgs { DeviceStatus = info });
    }
}
