// Stand-in for the Thermo Foundation Acquisition Service's client API (ThermoFisher.Foundation.*): the event data that
// its monitor hands to clients.
using System;
using ThermoFisher.Foundation.Configuration;

namespace ThermoFisher.Foundation.Acquisition
{
    /// <summary>
    /// Event data of an instrument.
    /// </summary>
    public class InstrumentEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Event data of a sequence change.
    /// </summary>
    public class SequenceEventArgs : InstrumentEventArgs
    {
        public Guid SequenceId { get; set; }
    }

    /// <summary>
    /// Event data of a change of the service state.
    /// </summary>
    public class ServiceStateEventArgs : EventArgs
    {
        public ServiceStateEvent ServiceStateEvent { get; set; }
    }

    /// <summary>
    /// A message sent by the instrument.
    /// </summary>
    public class InstrumentMessage
    {
        public string Message { get; set; }

        public bool IsInstrumentError { get; set; }

        public int ErrorCode { get; set; }

        public int Flags { get; set; }

        public int SequenceNumber { get; set; }

        public DateTime MessageTime { get; set; }
    }

    /// <summary>
    /// A run event with the sequence and sample it belongs to.
    /// </summary>
    public class RunEventInfo
    {
        public RunEvent RunEvent { get; set; }

        public Guid SequenceId { get; set; }

        public Guid SampleId { get; set; }

        public InstrumentMessage InstrumentMessage { get; set; }

        public string[] FailedDeviceNames { get; set; }

        public bool IsError { get; set; }
    }

    /// <summary>
    /// Event data of a run event.
    /// </summary>
    public class RunEventEventArgs : EventArgs
    {
        public RunEventInfo RunEvent { get; set; }
    }

    /// <summary>
    /// A run state with the sequence and sample it belongs to.
    /// </summary>
    public class RunStateInfo
    {
        public RunStateInfo(RunState runState, string runStateAlias)
        {
            RunState = runState;
            RunStateAlias = runStateAlias;
        }

        public RunState RunState { get; }

        public string RunStateAlias { get; }

        public Guid SequenceId { get; set; }

        public Guid SampleId { get; set; }
    }

    /// <summary>
    /// Event data of a run state change.
    /// </summary>
    public class RunStateEventArgs : EventArgs
    {
        public RunStateInfo RunState { get; set; }
    }

    /// <summary>
    /// The status of one device.
    /// </summary>
    public class DeviceStatusInfo
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public DeviceStatus Status { get; set; }

        public DeviceType DeviceType { get; set; }
    }

    /// <summary>
    /// Event data of a device status change.
    /// </summary>
    public class DeviceStatusEventArgs : EventArgs
    {
        public DeviceStatusInfo DeviceStatus { get; set; }
    }
}
