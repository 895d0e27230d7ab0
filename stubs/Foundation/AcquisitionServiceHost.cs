// Stand-in for the Thermo Foundation Acquisition Service: a plain in-process service holding one instrument's queue
// and devices. While not paused it plays the head sequence on a background thread, raising the run events and run
// states of a real run in tens of milliseconds a step. Events are raised outside its lock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ThermoFisher.Foundation.Configuration;

namespace ThermoFisher.Foundation.Acquisition
{
    /// <summary>
    /// A running acquisition service.
    /// </summary>
    internal class AcquisitionServiceHost : IAcquisition
    {
        /// <summary>
        /// Each run state and run event the stub raises is followed by a sleep of this length. A
        /// sample played to its end raises 7 run states and 3 run events, so it takes about 300 ms.
        /// Its sequence adds a start event, a complete event and a final NotRunning state, about 90
        /// ms more, so a two-sample sequence plays in roughly 690 ms. In this stub the time does
        /// not depend on the instrument method, unlike a real acquisition, which lasts as long as
        /// its method runs on the instrument.
        /// </summary>
        private const int StepMilliseconds = 30;

        private readonly object _lock = new object();
        private readonly string _instrumentName;
        private readonly List<DeviceStatusInfo> _devices;
        private readonly List<AcquisitionSequence> _queue = new List<AcquisitionSequence>();
        private readonly List<AcquisitionMonitor> _monitors = new List<AcquisitionMonitor>();

        private RunStateInfo _runState = new RunStateInfo(RunState.NotRunning, string.Empty);
        private AcquisitionSequence _currentSequence;
        private AcquisitionSample _currentSample;
        private bool _paused;
        private bool _runStarted;

        public AcquisitionServiceHost(string instrumentName, IDictionary<string, DeviceType> devices)
        {
            _instrumentName = instrumentName;
            _devices = devices.Select(d => new DeviceStatusInfo { Name = d.Key, Description = d.Key, DeviceType = d.Value, Status = DeviceStatus.StandBy }).ToList();
            IsRunning = true;
            new Thread(Play) { IsBackground = true, Name = "Acquisition queue" }.Start();
        }

        public bool IsRunning { get; private set; }

        public string DefaultInstrumentName => _instrumentName;

        public string ServerName => Environment.MachineName;

        public string[] GetInstrumentNames() => new[] { _instrumentName };

        public DeviceStatusInfo[] GetDeviceStatus(string instrumentName)
        {
            lock (_lock)
            {
                return _devices.Select(Copy).ToArray();
            }
        }

        public void SetDeviceOperatingMode(string instrumentName, string deviceName, DeviceOperatingMode operatingMode)
        {
            SetDeviceStatus(deviceName, operatingMode == DeviceOperatingMode.Offline ? DeviceStatus.Off : DeviceStatus.StandBy);
        }

        public bool SubmitSequence(string instrumentName, AcquisitionSequence sequence, int priority, bool shouldGenerateBracketing, CfrAuditData auditData)
        {
            lock (_lock)
            {
                if (sequence is null || _queue.Any(s => s.Id == sequence.Id))
                {
                    return false;
                }

                var queued = sequence.Copy();
                foreach (var sample in queued.AcquisitionSamples)
                {
                    sample.Status = SampleStatus.Waiting;
                }

                queued.AcquisitionParameters.WorkingSequenceFileName ??= queued.AcquisitionParameters.OriginalSequenceFileName;
                _queue.Add(queued);
                Monitor.PulseAll(_lock);
            }

            Raise(m => m.OnSequenceListChanged());
            return true;
        }

        public Guid[] GetSequenceQueue(string instrumentName)
        {
            lock (_lock)
            {
                return _queue.Select(s => s.Id).ToArray();
            }
        }

        public AcquisitionSequence GetSequence(string instrumentName, Guid sequenceId)
        {
            lock (_lock)
            {
                return FindSequence(sequenceId)?.Copy();
            }
        }

        public AcquisitionSample GetSample(string instrumentName, Guid sequenceId, Guid sampleId)
        {
            lock (_lock)
            {
                return FindSequence(sequenceId)?.AcquisitionSamples.FirstOrDefault(s => s.Id == sampleId)?.Copy();
            }
        }

        public bool InsertSample(string instrumentName, Guid sequenceId, int index, AcquisitionSample sample)
        {
            lock (_lock)
            {
                var sequence = FindSequence(sequenceId);
                if (sequence is null || sample is null || index < 0 || index > sequence.AcquisitionSamples.Count)
                {
                    return false;
                }

                var inserted = sample.Copy();
                inserted.Status = SampleStatus.Waiting;
                sequence.AcquisitionSamples.Insert(index, inserted);
            }

            Raise(m => m.OnSequenceChanged(sequenceId));
            return true;
        }

        public bool RemoveSample(string instrumentName, Guid sequenceId, Guid sampleId) => RemoveSamples(instrumentName, sequenceId, new[] { sampleId });

        public bool RemoveSamples(string instrumentName, Guid sequenceId, Guid[] sampleIds)
        {
            var removedAll = true;
            lock (_lock)
            {
                var sequence = FindSequence(sequenceId);
                if (sequence is null)
                {
                    return false;
                }

                foreach (var sampleId in sampleIds)
                {
                    var sample = sequence.AcquisitionSamples.FirstOrDefault(s => s.Id == sampleId);
                    removedAll &= sample is not null && sample != _currentSample && sequence.AcquisitionSamples.Remove(sample);
                }
            }

            Raise(m => m.OnSequenceChanged(sequenceId));
            return removedAll;
        }

        public bool RemoveSequence(string instrumentName, Guid sequenceId)
        {
            lock (_lock)
            {
                var sequence = FindSequence(sequenceId);
                if (sequence is null)
                {
                    return false;
                }

                _queue.Remove(sequence);
                Monitor.PulseAll(_lock);
            }

            Raise(m => m.OnSequenceListChanged());
            return true;
        }

        public bool IsPaused(string instrumentName)
        {
            lock (_lock)
            {
                return _paused;
            }
        }

        public void Pause(string instrumentName) => SetPaused(true);

        public void Resume(string instrumentName) => SetPaused(false);

        public bool StartRun(string instrumentName)
        {
            lock (_lock)
            {
                _runStarted = true;
                Monitor.PulseAll(_lock);
            }

            return true;
        }

        /// <summary>
        /// Stops the run: the queue is paused as the sample in progress ends as aborted, and its events are raised
        /// before this returns.
        /// </summary>
        public bool StopRun(string instrumentName)
        {
            AcquisitionSequence sequence;
            AcquisitionSample sample;
            bool wasPaused;
            lock (_lock)
            {
                sequence = _currentSequence;
                sample = _currentSample;
                if (sample is not null)
                {
                    sample.Status = SampleStatus.Errored;
                    _currentSample = null;
                }

                wasPaused = _paused;
                _paused = true;
                Monitor.PulseAll(_lock);
            }

            if (sample is not null)
            {
                RaiseRunState(RunState.Aborted, sequence.Id, sample.Id);
                SetAllDevices(DeviceStatus.StandBy);
                RaiseRunEvent(RunEvent.SampleComplete, sequence.Id, sample.Id);
            }

            if (!wasPaused)
            {
                Raise(m => m.OnPaused(true));
            }

            return true;
        }

        public RunStateInfo GetRunStateInfo(string instrumentName)
        {
            lock (_lock)
            {
                return new RunStateInfo(_runState.RunState, _runState.RunStateAlias) { SequenceId = _runState.SequenceId, SampleId = _runState.SampleId };
            }
        }

        public void AddMonitor(AcquisitionMonitor monitor)
        {
            lock (_lock)
            {
                _monitors.Add(monitor);
            }
        }

        public void RemoveMonitor(AcquisitionMonitor monitor)
        {
            lock (_lock)
            {
                _monitors.Remove(monitor);
            }
        }

        /// <summary>
        /// Sets the status of a device and tells the monitors.
        /// </summary>
        public void SetDeviceStatus(string deviceName, DeviceStatus status)
        {
            DeviceStatusInfo changed;
            lock (_lock)
            {
                var device = _devices.FirstOrDefault(d => d.Name == deviceName);
                if (device is null)
                {
                    return;
                }

                device.Status = status;
                changed = Copy(device);
            }

            Raise(m => m.OnDeviceStatus(changed));
        }

        /// <summary>
        /// Stops the service and tells the monitors it shuts down.
        /// </summary>
        public void Shutdown()
        {
            lock (_lock)
            {
                IsRunning = false;
                Monitor.PulseAll(_lock);
            }

            Raise(m => m.OnServiceState(ServiceStateEvent.Shutdown));
        }

        private static DeviceStatusInfo Copy(DeviceStatusInfo device) =>
            new DeviceStatusInfo { Name = device.Name, Description = device.Description, Status = device.Status, DeviceType = device.DeviceType };

        private AcquisitionSequence FindSequence(Guid sequenceId) => _queue.FirstOrDefault(s => s.Id == sequenceId);

        private void SetPaused(bool paused)
        {
            lock (_lock)
            {
                if (_paused == paused)
                {
                    return;
                }

                _paused = paused;
                Monitor.PulseAll(_lock);
            }

            Raise(m => m.OnPaused(paused));
        }

        /// <summary>
        /// Plays the head sequence of the queue while the service runs and is not paused.
        /// </summary>
        private void Play()
        {
            while (true)
            {
                AcquisitionSequence sequence;
                lock (_lock)
                {
                    while (IsRunning && (_paused || _queue.Count == 0))
                    {
                        Monitor.Wait(_lock);
                    }

                    if (!IsRunning)
                    {
                        return;
                    }

                    sequence = _currentSequence = _queue[0];
                    _runStarted = sequence.AcquisitionParameters.ShouldStartWhenReady;
                }

                PlaySequence(sequence);
            }
        }

        private void PlaySequence(AcquisitionSequence sequence)
        {
            RaiseRunEvent(RunEvent.SequenceStart, sequence.Id, Guid.Empty);
            var isFirstSample = true;
            while (true)
            {
                AcquisitionSample sample;
                int row;
                lock (_lock)
                {
                    while (IsRunning && _paused && _queue.Contains(sequence))
                    {
                        Monitor.Wait(_lock);
                    }

                    if (!IsRunning)
                    {
                        return;
                    }

                    sample = _queue.Contains(sequence) ? sequence.AcquisitionSamples.FirstOrDefault(s => s.Status == SampleStatus.Waiting) : null;
                    if (sample is null)
                    {
                        break;
                    }

                    sample.Status = SampleStatus.Processing;
                    _currentSample = sample;
                    row = sequence.AcquisitionSamples.IndexOf(sample) + 1;
                }

                PlaySample(sequence, sample, row, isFirstSample);
                isFirstSample = false;
            }

            bool wasQueued;
            lock (_lock)
            {
                wasQueued = _queue.Contains(sequence);
            }

            if (wasQueued)
            {
                RaiseRunEvent(RunEvent.SequenceComplete, sequence.Id, Guid.Empty);
                lock (_lock)
                {
                    _queue.Remove(sequence);
                }

                Raise(m => m.OnSequenceListChanged());
            }

            lock (_lock)
            {
                _currentSequence = null;
            }

            RaiseRunState(RunState.NotRunning, Guid.Empty, Guid.Empty);
        }

        private void PlaySample(AcquisitionSequence sequence, AcquisitionSample sample, int row, bool isFirstSample)
        {
            var sequenceId = sequence.Id;
            RaiseRunState(RunState.UpdatedPreloadStarted, sequenceId, sample.Id);
            RaiseRunEvent(RunEvent.SampleStart, sequenceId, sample.Id);
            if (string.IsNullOrWhiteSpace(sample.InstrumentMethodFileName))
            {
                lock (_lock)
                {
                    if (!IsCurrent(sample))
                    {
                        return;
                    }

                    sample.Status = SampleStatus.Errored;
                    _currentSample = null;
                }

                RaiseRunEvent(RunEvent.MethodLocationError, sequenceId, sample.Id, $"Sequence Row #{row}\r\nInstrument method not found", true);
                return;
            }

            if (!Step(sample, RunState.Preparing, sequenceId) || !Step(sample, RunState.AllDevicesReady, sequenceId))
            {
                return;
            }

            lock (_lock)
            {
                // A sequence's first sample waits for StartRun unless the sequence starts when ready.
                while (isFirstSample && !_runStarted && IsCurrent(sample))
                {
                    Monitor.Wait(_lock);
                }

                if (!IsCurrent(sample))
                {
                    return;
                }

                sample.Status = SampleStatus.Running;
            }

            if (!Step(sample, RunState.Acquiring, sequenceId))
            {
                return;
            }

            SetAllDevices(DeviceStatus.Running);
            if (!Step(sample, RunState.RunInProgress, sequenceId))
            {
                return;
            }

            RaiseRunEvent(RunEvent.AcquireStart, sequenceId, sample.Id, $"Sequence Row #{row}\r\n{sample.SampleName}");
            if (!Step(sample, RunState.Finishing, sequenceId))
            {
                return;
            }

            SetAllDevices(DeviceStatus.StandBy);
            if (!Step(sample, RunState.EndingUp, sequenceId))
            {
                return;
            }

            lock (_lock)
            {
                if (!IsCurrent(sample))
                {
                    return;
                }

                sample.Status = SampleStatus.Completed;
                _currentSample = null;
            }

            RaiseRunEvent(RunEvent.SampleComplete, sequenceId, sample.Id);
        }

        /// <summary>
        /// Raises a run state of the sample unless it was stopped; false when it was.
        /// </summary>
        private bool Step(AcquisitionSample sample, RunState state, Guid sequenceId)
        {
            lock (_lock)
            {
                if (!IsCurrent(sample))
                {
                    return false;
                }
            }

            RaiseRunState(state, sequenceId, sample.Id);
            return true;
        }

        private bool IsCurrent(AcquisitionSample sample) => IsRunning && _currentSample == sample;

        private void SetAllDevices(DeviceStatus status)
        {
            string[] names;
            lock (_lock)
            {
                names = _devices.Select(d => d.Name).ToArray();
            }

            foreach (var name in names)
            {
                SetDeviceStatus(name, status);
            }
        }

        private void RaiseRunState(RunState state, Guid sequenceId, Guid sampleId)
        {
            var info = new RunStateInfo(state, string.Empty) { SequenceId = sequenceId, SampleId = sampleId };
            lock (_lock)
            {
                _runState = info;
            }

            Raise(m => m.OnRunState(info));
            Thread.Sleep(StepMilliseconds);
        }

        private void RaiseRunEvent(RunEvent runEvent, Guid sequenceId, Guid sampleId, string message = null, bool isError = false)
        {
            var info = new RunEventInfo
            {
                RunEvent = runEvent,
                SequenceId = sequenceId,
                SampleId = sampleId,
                IsError = isError,
                FailedDeviceNames = new string[0],
                InstrumentMessage = message is null ? null : new InstrumentMessage { Message = message, IsInstrumentError = isError, MessageTime = DateTime.Now },
            };
            Raise(m => m.OnRunEvent(info));
            Thread.Sleep(StepMilliseconds);
        }

        /// <summary>
        /// Hands an event to each connected monitor, outside the lock; a failing client does not stop the service.
        /// </summary>
        private void Raise(Action<AcquisitionMonitor> raise)
        {
            AcquisitionMonitor[] monitors;
            lock (_lock)
            {
                monitors = _monitors.ToArray();
            }

            foreach (var monitor in monitors)
            {
                try
                {
                    raise(monitor);
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.ToString());
                }
            }
        }
    }
}
