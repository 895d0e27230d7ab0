using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.Extensions.Logging;
using Thermo.Xcalibur.Common.Models;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Constants;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Events;
using Thermo.Xcalibur.Common.Models.SequenceData;
using Thermo.Xcalibur.Common.Models.SequenceData.Events;
using Thermo.Xcalibur.Service.Module.Acquisition.AcquisitionEventArgs;
using Thermo.Xcalibur.Service.Module.Acquisition.Interfaces;
using ThermoFisher.Foundation.Acquisition;
using AcqConstants = ThermoFisher.Foundation.Acquisition;

namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    /// <summary>
    /// Acquisition monitor class
    /// This class wraps the acquisition monitor from foundation and provide the events to module members.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AcquisitionMonitorProvider : DisposableObject, IAcquisitionMonitorProvider
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger _logger;
        
        /// <summary>
        /// The acquisition monitor
        /// </summary>
        private readonly AcquisitionMonitor _acquisitionMonitor;
        
        #region events
        /// <summary>
        /// Gets notified when the run event happens
        /// </summary>
        public event EventHandler<RunEventUpdateEventArgs> RunEventNotify;

        /// <summary>
        /// Gets notified when the run state is changed
        /// </summary>
        public event EventHandler<RunStateChangedEventArgs> RunStateChanged;

        /// <summary>
        /// Gets notified when the sequence list is changed
        /// </summary>
        public event EventHandler<SequenceListChangedEventArgs> SequenceListChanged;

        /// <summary>
        /// Gets raised when sequence is changed
        /// </summary>
        public event EventHandler<SequenceChangedEventArgs> SequenceChanged;

        /// <summary>
        /// Gets raised when the device state is changed
        /// </summary>
        public event EventHandler<AcquisitionServiceStateChangedEventArgs> AcquisitionServiceStateChanged;

        /// <summary>
        /// Gets raised when sequence is paused
        /// </summary>
        public event EventHandler<SequencePauseEventArgs> SequencePaused;

        /// <summary>
        /// Gets raised when sequence is resumed
        /// </summary>
        public event EventHandler<SequenceResumeEventArgs> SequenceResumed;

        /// <summary>
        /// Gets raised when the device status is changed
        /// </summary>
        public event EventHandler<DeviceStatusChangedEventArgs> DeviceStatusChanged;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AcquisitionMonitorProvider"/> class.
        /// </summary>
        /// <param name="loggerFactory">logger factory</param>
        public AcquisitionMonitorProvider(ILoggerFactory loggerFactory)
        {
            // get the logger for the current module
            _logger = loggerFactory.CreateLogger(typeof(AcquisitionMonitorProvider).Namespace);
            // The monitor is created here, but no events reach this provider until Connect
            // succeeds and Subscribe is then called.
            _acquisitionMonitor = new AcquisitionMonitor();
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider)}.ctor] [{Thread.CurrentThread.ManagedThreadId}] Created");
        }

        /// <summary>
        /// Binds current acquisition monitor to a work thread. 
        /// </summary>
        /// <param name="acquisitionServiceObject"> [out] The instrument resource object as instrument type.</param>
        /// <param name="shouldThrowExceptionOnError">Whether shoud be thrown out exception on error.</param>
        /// <returns>Returns whether connecting successfully.</returns>
        public bool Connect(object acquisitionServiceObject, bool shouldThrowExceptionOnError)
        {
            // This stays false when the object is not an IAcquisition and when a swallowed
            // exception occurs, so false covers a wrong type, a refused connection and a caught
            // failure alike.
            var isConnected = false;
            try
            {
                // A null or wrongly typed object is only logged, never thrown, even when
                // shouldThrowExceptionOnError is true.
                if(acquisitionServiceObject is IAcquisition acquisition)
                {
                    isConnected = _acquisitionMonitor.Connect(acquisition, shouldThrowExceptionOnError);
                    _logger?.LogInformation(isConnected ? "[AcquisitionMonitorProvider.Connect] connected to acquisition monitor" : "[AcquisitionMonitorProvider.Connect] not able to connect to acquisition monitor");
                }
                else
                {
                    _logger?.LogError($"[{nameof(AcquisitionMonitorProvider)}.Connect] Invalid acquisition service object type");
                }
            }
            catch(Exception ex)
            {
                _logger?.LogError(ex,$"[{nameof(AcquisitionMonitorProvider)}.Connect]");
                if (shouldThrowExceptionOnError)
                {
                    // The bare throw keeps the original stack trace. Without the flag the
                    // exception is only logged and false is returned.
                    throw;
                }
            }

            return isConnected;
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            // This does not detach the handlers. If the monitor reports not connected afterwards,
            // a later Unsubscribe or Dispose returns early and the handlers stay attached, so
            // Unsubscribe should run before Disconnect.
            _acquisitionMonitor?.Disconnect();
            _logger?.LogInformation("[AcquisitionMonitorProvider.Disconnect] disconnected from acquisition monitor");
        }

        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribe runs for both disposing values and only detaches while the monitor still
            // reports connected; otherwise it just logs an error.
            base.Dispose(disposing);
            // unsubscribe the events
            Unsubscribe();
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider)}.Dispose] Disposed");
        }

        /// <summary>
        /// Subscribe to all the events of acquisition monitor.
        /// </summary>
        public void Subscribe()
        {
            // Handlers are attached only while connected. With ordinary event accessors a second
            // Subscribe attaches every handler again, so each event would then be raised twice.
            if (_acquisitionMonitor == null || !_acquisitionMonitor.IsConnected)
            {
                _logger?.LogError($"[{nameof(AcquisitionMonitorProvider)}.Subscribe] acquisition monitor is not connected");
                return;
            }

            _acquisitionMonitor.RunEventNotify += AcquisitionMonitorOnRunEventNotify;
            _acquisitionMonitor.RunStateChanged += AcquisitionMonitorOnRunStateChanged;
            _acquisitionMonitor.SequenceListChanged += AcquisitionMonitorOnSequenceListChanged;
            _acquisitionMonitor.SequenceChanged += AcquisitionMonitorOnSequenceChanged;
            _acquisitionMonitor.ServiceStateChanged += AcquisitionMonitorOnServiceStateChanged;
            _acquisitionMonitor.Resumed += AcquisitionMonitorOnResumed;
            _acquisitionMonitor.Paused += AcquisitionMonitorOnPaused;
            _acquisitionMonitor.DeviceStatusChanged += AcquisitionMonitorOnDeviceStatusChanged;
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider)}.Subscribe] Subscribe acquisition events");
        }

        /// <summary>
        /// Gets notified when the instrument information event happens.
        /// </summary>
        /// <param name="sender">The sender as IAcquisition acquisition resource object, if any.</param>
        /// <param name="e">The <see cref="AcqConstants.ServiceStateEventArgs"/> instance containing the event data.</param>
        private void AcquisitionMonitorOnServiceStateChanged(object sender, ServiceStateEventArgs e)
        {
            // A null payload raises nothing.
            if (e == null)
            {
                return;
            }

            // Invalid is the default, so any ServiceStateEvent value not matched below is still
            // forwarded, as Invalid, rather than dropped.
            var args = new AcquisitionServiceStateChangedEventArgs { State = AcquisitionServiceState.Invalid };
            switch (e.ServiceStateEvent)
            {
                case ServiceStateEvent.Running:
                    args.State = AcquisitionServiceState.Running;
                    break;
                case ServiceStateEvent.Pause:
                    args.State = AcquisitionServiceState.Pause;
                    break;
                case ServiceStateEvent.Abort:
                    args.State = AcquisitionServiceState.Abort;
                    break;
                case ServiceStateEvent.Shutdown:
                    args.State = AcquisitionServiceState.Shutdown;
                    break;
            }

            AcquisitionServiceStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Unsubscribe to all the events of acquisition monitor.
        /// </summary>
        public void Unsubscribe()
        {
            // This is the same connection check as Subscribe, so handlers cannot be removed once
            // the monitor reports not connected.
            if (_acquisitionMonitor == null || !_acquisitionMonitor.IsConnected)
            {
                _logger?.LogError($"[{nameof(AcquisitionMonitorProvider)}.Unsubscribe] acquisition monitor is not connected");
                return;
            }

            // Removing a handler that was never added has no effect, so Unsubscribe without a
            // prior Subscribe is harmless.
            _acquisitionMonitor.RunEventNotify -= AcquisitionMonitorOnRunEventNotify;
            _acquisitionMonitor.RunStateChanged -= AcquisitionMonitorOnRunStateChanged;
            _acquisitionMonitor.SequenceListChanged -= AcquisitionMonitorOnSequenceListChanged;
            _acquisitionMonitor.SequenceChanged -= AcquisitionMonitorOnSequenceChanged;
            _acquisitionMonitor.ServiceStateChanged -= AcquisitionMonitorOnServiceStateChanged;
            _acquisitionMonitor.Resumed -= AcquisitionMonitorOnResumed;
            _acquisitionMonitor.Paused -= AcquisitionMonitorOnPaused;
            _acquisitionMonitor.DeviceStatusChanged -= AcquisitionMonitorOnDeviceStatusChanged;
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider)}.Unsubscribe] Unsubscribe acquisition events");
        }

        /// <summary>
        /// Gets notified when the run event happens.
        /// </summary>
        /// <param name="sender">The sender as IAcquisition acquisition resource object, if any.</param>
        /// <param name="e">The <see cref="ThermoFisher.Foundation.Acquisition.RunEventEventArgs"/> instance containing the event data.</param>
        private void AcquisitionMonitorOnRunEventNotify(object sender, AcqConstants.RunEventEventArgs e)
        {
            // Expects a non-null e and RunEvent; this handler has no null check, unlike the
            // service-state handler.
            AcqConstants.RunEventInfo eventInfo = e.RunEvent;
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider.AcquisitionMonitorOnRunEventNotify)}] - {e.RunEvent.RunEvent}");
            // The first constructor argument is always an empty string. The remaining fields are
            // copied one to one from the foundation run event info.
            RunEventNotify?.Invoke(this, new RunEventUpdateEventArgs(string.Empty, eventInfo.RunEvent)
            {
                                           SequenceId = eventInfo.SequenceId,
                                           SampleId = eventInfo.SampleId,
                                           AcqInstrumentMessage = eventInfo.InstrumentMessage,
                                           FailedDeviceNames = eventInfo.FailedDeviceNames,
                                           IsError = eventInfo.IsError
                                       });
        }

        /// <summary>
        /// Gets notified when the run state is changed.
        /// </summary>
        /// <param name="sender">The sender as IAcquisition acquisition resource object, if any.</param>
        /// <param name="runStateEventArgs">The <see cref="AcqConstants.RunStateEventArgs"/> instance containing the event data.</param>
        private void AcquisitionMonitorOnRunStateChanged(object sender, RunStateEventArgs runStateEventArgs)
        {
            AcqConstants.RunStateInfo runStateInfo = runStateEventArgs.RunState;
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider.AcquisitionMonitorOnRunStateChanged)}] - {runStateInfo.RunState}");
            // Copies the foundation run state info field by field, including the alias, into the
            // module's own args.
            RunStateChanged?.Invoke(this, new RunStateChangedEventArgs
            {
                AcqRunState = runStateInfo.RunState,
                SequenceId = runStateInfo.SequenceId,
                SampleId = runStateInfo.SampleId,
                AcqRunStateAlias = runStateInfo.RunStateAlias
            });
        }

        /// <summary>
        /// Gets notified when the sequence list is changed.
        /// </summary>
        /// <param name="sender">The sender as IAcquisition acquisition resource object, if any.</param>
        /// <param name="e">The <see cref="AcqConstants.InstrumentEventArgs"/> instance containing the event data.</param>
        private void AcquisitionMonitorOnSequenceListChanged(object sender, InstrumentEventArgs e)
        {
            // The foundation payload is not forwarded; the raised args carry no data about which
            // list entry changed.
            SequenceListChanged?.Invoke(this, new SequenceListChangedEventArgs());
        }

        /// <summary>
        /// Gets notified when the sequence changed.
        /// </summary>
        /// <param name="sender">The sender as IAcquisition acquisition resource object, if any.</param>
        /// <param name="sequenceEventArgs">The <see cref="AcqConstants.SequenceEventArgs"/> instance containing the event data.</param>
        private void AcquisitionMonitorOnSequenceChanged(object sender, SequenceEventArgs sequenceEventArgs)
        {
            // Only the sequence id is forwarded, as SequenceGuid.
            SequenceChanged?.Invoke(this, new SequenceChangedEventArgs { SequenceGuid = sequenceEventArgs.SequenceId });
        }       

        /// <summary>
        /// Gets notified when a sequence resumed event happens.
        /// </summary>
        /// <param name="sender">The sender as IAcquisition acquisition resource object, if any.</param>
        /// <param name="e">The <see cref="AcqConstants.InstrumentEventArgs"/> instance containing the event data.</param>
        private void AcquisitionMonitorOnResumed(object sender, InstrumentEventArgs e)
        {
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider.AcquisitionMonitorOnResumed)}]");
            // The raised args carry no data from the foundation event.
            SequenceResumed?.Invoke(this, new SequenceResumeEventArgs());
        }

        /// <summary>
        /// Gets notified when a sequence paused event happens.
        /// </summary>
        /// <param name="sender">The sender as IAcquisition acquisition resource object, if any.</param>
        /// <param name="instrumentEventArgs">The <see cref="AcqConstants.InstrumentEventArgs"/> instance containing the event data.</param>
        private void AcquisitionMonitorOnPaused(object sender, InstrumentEventArgs instrumentEventArgs)
        {
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider.AcquisitionMonitorOnPaused)}]");
            // The raised args carry no data from the foundation event.
            SequencePaused?.Invoke(this, new SequencePauseEventArgs());
        }

        /// <summary>
        /// Gets notified when the device status is changed.
        /// </summary>
        /// <param name="sender">The sender as IAcquisition acquisition resource object, if any.</param>
        /// <param name="e">The <see cref="AcqConstants.DeviceStatusEventArgs"/> instance containing the event data.</param>
        private void AcquisitionMonitorOnDeviceStatusChanged(object sender, DeviceStatusEventArgs e)
        {
            // e.DeviceStatus is dereferenced here for logging, so the null check inside the
            // conversion never covers this path; a null status throws before it.
            _logger?.LogInformation($"[{nameof(AcquisitionMonitorProvider.AcquisitionMonitorOnDeviceStatusChanged)}] {e.DeviceStatus.Status}");
            AcqConstants.DeviceStatusInfo deviceStatusInfo = e.DeviceStatus;
            var eventArgs = new DeviceStatusChangedEventArgs
            {
                DeviceStatus = DeviceStatusExtensions.ConvertDeviceStatusInfoToDeviceModelInfo(deviceStatusInfo),
            };
            DeviceStatusChanged?.Invoke(this, eventArgs);
        }
    }
}
