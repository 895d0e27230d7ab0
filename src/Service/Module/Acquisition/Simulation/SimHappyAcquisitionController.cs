/*
 * Simulates an acquisition controller that accepts every job and replays it as a fixed series of
 * events without real hardware. Submit queues a job id and experiment; once Start has run, a timer
 * fires every three seconds and its handler takes at most one queued job per tick and plays it on
 * the timer thread. Playback pushes SequenceStart, then a SampleAcquire and SampleComplete pair
 * per injection, then SequenceComplete through the subject exposed as EventStream, with one-second
 * sleeps between steps. Nearly every other member returns a fixed success, empty or null result.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Autofac;
using Microsoft.Extensions.Logging;
using Thermo.Xcalibur.Common.Models;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Models;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Constants;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;
using Thermo.Xcalibur.Service.Contracts;
using Thermo.Xcalibur.Service.Contracts.Acquisition;
using Timer = System.Timers.Timer;
using Thermo.Xcalibur.Common.Models.Experiment.Events;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Simulation
{
    [ExcludeFromCodeCoverage]
    internal class SimHappyAcquisitionController : IAcquisitionController, IStartable
    {
        /// <summary>
        /// Created only in Start, so jobs submitted earlier wait in the queue until Start runs.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// First-in first-out queue of submitted jobs: Submit adds, and TimerElapsed removes with
        /// TryTake, so an empty queue simply skips that tick.
        /// </summary>
        private BlockingCollection<Tuple<string, IExperiment>> _jobCache = new BlockingCollection<Tuple<string, IExperiment>>();
        /// <summary>
        /// OnNext runs subscribers synchronously on the timer thread, so a slow subscriber
        /// lengthens playback.
        /// </summary>
        private Subject<AcqEventArgs> _subject = new Subject<AcqEventArgs>();
        /// <summary>
        /// Set while a job plays so that ticks arriving during playback return at once instead of
        /// waiting on _lock.
        /// </summary>
        private bool _processing;
        private AutoResetEvent _resumeSignal = new AutoResetEvent(false);
        private object _lock = new object();
        private readonly ILogger _logger;
        public event Func<string, bool> DeleteExperiment;

        public SimHappyAcquisitionController(IGlobalLogger logger)
        {
            _logger = logger.GetLogger();
            // Starts DeleteExperiment with a handler that approves any job id, so raising it
            // before anything else subscribes yields true.
            DeleteExperiment = s => true;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on pool threads and can raise it again while an
        /// earlier handler still runs. Example: a two-injection job sleeps 2 + 2×2 + 1 = 7 seconds,
        /// so the ticks during that time find _processing set and return.
        /// </summary>
        void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_processing)
            {
                return;
            }
            lock (_lock)
            {
                _processing = true;
                Tuple<string, IExperiment> job;
                if (_jobCache.TryTake(out job))
                {
                    PlaySequence(job.Item1, job.Item2);
                }
                _processing = false;
            }
        }

        /// <summary>
        /// Only the injection count shapes the output; no experiment data goes into the events. An
        /// experiment with zero injections emits just SequenceStart and SequenceComplete.
        /// </summary>
        private void PlaySequence(string jobId, IExperiment experiment)
        {
            try
            {
                _subject.OnNext(new AcqEventArgs(jobId, "SequenceStart", EventArgs.Empty));
                _logger?.LogInformation("*SimHappyAcquisitionController: Event - SequenceStart, Id - " + jobId);
                Thread.Sleep(1000);
                Thread.Sleep(1000);
                for (int i = 0; i < experiment.Injections.Count; i++)
                {
                    _subject.OnNext(new AcqEventArgs(jobId, "SampleAcquire", EventArgs.Empty));
                    _logger.LogInformation("*SimHappyAcquisitionController: Event - SampleAcquire, Id - " + jobId);
                    Thread.Sleep(1000);
                    _subject.OnNext(new AcqEventArgs(jobId, "SampleComplete", EventArgs.Empty));
                    _logger?.LogInformation("*SimHappyAcquisitionController: Event - SampleComplete, Id - " + jobId);
                    Thread.Sleep(1000);
                }
                _subject.OnNext(new AcqEventArgs(jobId, "SequenceComplete", EventArgs.Empty));
                _logger?.LogInformation("*SimHappyAcquisitionController: Event - SequenceComplete, Id - " + jobId);
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                // Exceptions thrown by subscribers or by reading the experiment end this job's
                // playback here, and the timer still plays later jobs.
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Always reports success with an empty error, and the job plays only on a later tick, so
        /// callers see success before any event is raised.
        /// </summary>
        public bool Submit(string jobId, IExperiment experiment, out string error)
        {
            _jobCache.Add(new Tuple<string, IExperiment>(jobId, experiment));
            error = string.Empty;
            return true;
        }

        public bool IsPaused()
        {
            // Returns true whatever Pause or Resume has been called.
            return true;
        }

        public bool Pause()
        {
            _logger?.LogInformation("*SimHappyAcquisitionController: Pause called");
            return true;
        }

        public bool Resume(bool isExperimentEnding = false)
        {
            _logger?.LogInformation("*SimHappyAcquisitionController: Resume called");
            _resumeSignal.Set();
            return true;
        }

        public Task<SampleInformationModel> GetSampleInformation(Guid sequenceId, Guid sampleId)
        {
            return Task.FromResult<SampleInformationModel>(null);
        }

        public bool ResumeExperimentAcqService()
        {
            return true;
        }

        public bool StartRun()
        {
            return true;
        }

        public bool StopRun()
        {
            _logger?.LogInformation("*SimHappyAcquisitionController: Stop Run called");
            return true;
        }

        /// <summary>
        /// A subscriber sees only events raised after it subscribes; earlier events are not
        /// replayed.
        /// </summary>
        public IObservable<AcqEventArgs> EventStream => _subject;
        /// <summary>
        /// Autofac calls Start on IStartable components when the container is built; the timer
        /// keeps firing every 3000 ms because AutoReset defaults to true.
        /// </summary>
        public void Start()
        {
            _timer = new Timer(3000);
            _timer.Elapsed += TimerElapsed;
            _timer.Start();
        }

        public bool InsertInjection(string jobId, IExperiment experiment, Guid injectionId, out string error)
        {
            error = string.Empty;
            return true;
        }

        public bool InsertInjectionAtReferenceInjection(string jobId, IExperiment experiment, System.Collections.Generic.IList<(System.Guid, string)> injectionsToBeInserted, Guid referenceInjectionId, out string error)
        {
            error = string.Empty;
            return true;
        }

        public string GetNameOfInjectionRawFile(Guid sequenceId, Guid acquisitionSampleId)
        {
            return string.Empty;
        }

        public string GetNameOfInjectionRawFile(Guid injectionId)
        {
            return string.Empty;
        }

        public bool DeleteAllPendingInjections()
        {
            return true;
        }

        public bool DeletePendingExperiment(string jobId)
        {
            return true;
        }

        public bool DeleteInjectionsSkipTo(Guid injectionId)
        {
            return true;
        }

        public void ExperimentEnded(string jobId)
        {
        }

        public bool CheckIsInjectionInActiveState()
        {
            return false;
        }

        public bool IsAcquisitionQueueBusy()
        {
            return false;
        }

        public DeviceDetailStatus[] GetAllDevicesStatus(string instrumentName)
        {
            return new DeviceDetailStatus[] { };
        }

        public Task SetAllDevicesOperationMode(Common.Models.DeviceSystem.Constants.DeviceOperatingModeEnum mode)
        {
            return Task.CompletedTask;
        }

        public Task SetDeviceOperatingMode(string deviceName, Common.Models.DeviceSystem.Constants.DeviceOperatingModeEnum operatingMode)
        {
            return Task.CompletedTask;
        }

        public SystemInfo GetSystemInformation()
        {
            return new SystemInfo();
        }

        public AcquisitionSequenceInfo GetSequenceDetails(Guid sequenceId)
        {
            // Callers get null here, not an empty info object.
            return null;
        }

        public Task<Guid[]> GetSequenceQueue(string instrumentName = "")
        {
            return Task.FromResult(new Guid[0]);
        }

        public RunStateModelInfo GetRunStateInformation()
        {
            // Reports an empty name and the Unknown state, since this class tracks no run state.
            return new RunStateModelInfo(string.Empty, AcqusitionRunState.Unknown);
        }

        public Task<bool> RemoveSample(Guid sequenceId, Guid sampleId)
        {
            // The removal methods report failure and leave queued jobs in _jobCache untouched.
            return Task.FromResult(false);
        }

        public Task<bool> RemoveSamples(Guid sequenceId, Guid[] sampleIds)
        {
            return Task.FromResult(false);
        }

        public Task<bool> RemoveSequence(Guid sequenceId)
        {
            return Task.FromResult(false);
        }

        public bool RaiseUserError()
        {
            return false;
        }

        public bool IsMsSimulatorConfigured()
        {
            return false;
        }

        /// <summary>
        /// Group mappings and the AcquireX submission start and end calls are accepted and ignored.
        /// </summary>
        public void AddGroupInfoMapping(string id, (string, IExperiment) groupInfo)
        {
            
        }

        public void RemoveGroupInfoMapping(System.Collections.Generic.IList<string> ids)
        {
            
        }

        public void StartAcquireXExperimentSubmission()
        {
            
        }

        public void EndAcquireXExperimentSubmission()
        {
            
        }
    }
}
