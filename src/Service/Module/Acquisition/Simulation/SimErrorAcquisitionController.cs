/*
 * Simulates an acquisition controller that reports a sample error during each sequence, so the
 * service can run without instruments. Submit queues jobs, and a 3-second timer started through
 * Start takes one job per tick and plays it on the timer thread. Playing a job publishes scripted
 * SequenceStart, SampleAcquire, SampleComplete, SampleError and SequenceComplete events to
 * EventStream. Resume releases the wait after each sample, and most other controller methods are
 * stubs returning fixed results.
 */
#pragma warning disable CS0067 // event is never used
namespace Thermo.Xcalibur.Service.Module.Acquisition.Simulation
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Reactive.Subjects;
    using System.Threading;
    using System.Timers;
    using System.Threading.Tasks;

    using Autofac;

    using Common.Models;
    using Common.Models.DeviceSystem.Constants;
    using Common.Models.DeviceSystem.Models;
    using Common.Models.Experiment;
    using Common.Models.Experiment.Constants;
    using Common.Models.SequenceData.Models;

    using Microsoft.Extensions.Logging;

    using Service.Contracts;
    using Service.Contracts.Acquisition;

    [ExcludeFromCodeCoverage]
    internal class SimErrorAcquisitionController : IAcquisitionController, IStartable
    {
        /// <summary>
        /// Holds jobs waiting to be played, in submission order. Submit adds to it, and
        /// TimerElapsed takes from it without blocking.
        /// </summary>
        private BlockingCollection<Tuple<string, IExperiment>> _jobCache = new BlockingCollection<Tuple<string, IExperiment>>();
        private Subject<AcqEventArgs> _subject = new Subject<AcqEventArgs>();
        private System.Timers.Timer _timer;
        /// <summary>
        /// Starts unsignalled. Each Resume lets exactly one post-sample wait finish early, and a
        /// Resume with no waiter stays pending until the next wait.
        /// </summary>
        private AutoResetEvent _resumeSignal = new AutoResetEvent(false);
        /// <summary>
        /// Set while a sequence is playing, so that ticks arriving meanwhile return at once instead
        /// of queueing on the lock.
        /// </summary>
        private bool _processing;
        private ILogger _logger;
        private object _lock = new object();

        public event Func<string, bool> DeleteExperiment;

        public SimErrorAcquisitionController(IGlobalLogger logger)
        {
            _logger = logger.GetLogger();
            // Assigns a handler that approves every deletion, so raising the event yields true.
            DeleteExperiment = (s) => { return true; };
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (_processing)
            {
                return;
            }

            lock (_lock)
            {
                _processing = true;
                // At most one job is played per tick, and the whole sequence runs on this timer
                // thread while the lock is held.
                if (_jobCache.TryTake(out Tuple<string, IExperiment> job))
                {
                    PlaySequence(job.Item1, job.Item2);
                }

                _processing = false;
            }
        }

        private void PlaySequence(string jobId, IExperiment experiment)
        {
            try
            {
                _subject.OnNext(new AcqEventArgs(jobId, "SequenceStart", EventArgs.Empty));
                _logger?.LogInformation($"*SimErrorAcquisitionController: Event - SequenceStart, Id - {jobId}");
                Thread.Sleep(1000);

                // The error is scheduled on a separate task that is not awaited. It fires about 20
                // s later, roughly 19 s into the first injection's 40 s acquisition, and names the
                // first injection's id.
                Task.Delay(20000).ContinueWith(_ =>
                    _subject.OnNext(new AcqEventArgs(jobId, "SampleError",
                        new AcqInjectionEventArgs(Guid.NewGuid(), experiment.Injections[0].Id, "", "", null))));
                Thread.Sleep(1000);

                // Each injection takes 41 s plus up to 30 s waiting for Resume. Two injections
                // with no resume therefore run about 3 + 2 × 71 = 145 s.
                for (int i = 0; i < experiment.Injections.Count; i++)
                {
                    _subject.OnNext(new AcqEventArgs(jobId, "SampleAcquire", EventArgs.Empty));
                    _logger.LogInformation($"*SimErrorAcquisitionController: Event - SampleAcquire, Id - {jobId}");
                    Thread.Sleep(40000);

                    _subject.OnNext(new AcqEventArgs(jobId, "SampleComplete", EventArgs.Empty));
                    _logger?.LogInformation($"*SimErrorAcquisitionController: Event - SampleComplete, Id - {jobId}");
                    Thread.Sleep(1000);
                    _resumeSignal.WaitOne(30000);
                }

                _subject.OnNext(new AcqEventArgs(jobId, "SequenceComplete", EventArgs.Empty));
                _logger?.LogInformation($"*SimErrorAcquisitionController: Event - SequenceComplete, Id - {jobId}");
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                // Failures raised on this thread while playing are only written to the console.
                // The job is not requeued, and the timer moves on to the next job.
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Always accepts, without validating the experiment. The job plays on a later timer tick,
        /// once any current sequence has finished.
        /// </summary>
        public bool Submit(string jobId, IExperiment experiment, out string error)
        {
            _jobCache.Add(new Tuple<string, IExperiment>(jobId, experiment));
            error = string.Empty;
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

        /// <summary>
        /// Always reports paused, and Pause below only logs, so no paused state is kept.
        /// </summary>
        public bool IsPaused()
        {
            return true;
        }

        public bool Pause()
        {
            _logger?.LogInformation("*SimErrorAcquisitionController: Pause called");
            return true;
        }

        /// <summary>
        /// The flag is ignored; the only effect is releasing the current or next post-sample wait.
        /// </summary>
        public bool Resume(bool isExperimentEnding = false)
        {
            _logger?.LogInformation("*SimErrorAcquisitionController: Resume called");
            _resumeSignal.Set();
            return true;
        }

        /// <summary>
        /// Completes immediately with a null model.
        /// </summary>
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
            _logger?.LogInformation("*SimErrorAcquisitionController: Stop Run called");
            return true;
        }

        public IObservable<AcqEventArgs> EventStream => _subject;

        /// <summary>
        /// The container calls this through IStartable, and no queued job is played until it runs.
        /// The timer ticks every 3000 ms and auto-resets, so an empty queue just produces idle
        /// ticks.
        /// </summary>
        public void Start()
        {
            _timer = new System.Timers.Timer(3000);
            _timer.Elapsed += TimerElapsed;
            _timer.Start();
        }

        public bool InsertInjection(string jobId, IExperiment experiment, Guid injectionId, out string error)
        {
            error = string.Empty;
            return true;
        }

        public bool InsertInjectionAtReferenceInjection(string jobId, IExperiment experiment, IList<(Guid, string)> injectionsToBeInserted, Guid referenceInjectionId, out string error)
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

        public void ExperimentEnded(string jobId)
        {
        }

        public bool CheckIsInjectionInActiveState() => false;

        public bool IsAcquisitionQueueBusy()
        {
            return false;
        }

        /// <summary>
        /// Device and system queries return empty or default objects, and the run state below is
        /// always Idle, even while a sequence is playing.
        /// </summary>
        public DeviceDetailStatus[] GetAllDevicesStatus(string instrumentName)
        {
            return new DeviceDetailStatus[0];
        }

        public Task SetAllDevicesOperationMode(DeviceOperatingModeEnum mode)
        {
            return Task.CompletedTask;
        }

        public Task SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode)
        {
            return Task.CompletedTask;
        }

        public SystemInfo GetSystemInformation()
        {
            return new SystemInfo();
        }

        public AcquisitionSequenceInfo GetSequenceDetails(Guid sequenceId)
        {
            return null;
        }

        public Task<Guid[]> GetSequenceQueue(string instrumentName = "")
        {
            return Task.FromResult(new Guid[0]);
        }

        public RunStateModelInfo GetRunStateInformation()
        {
            return new RunStateModelInfo(string.Empty, AcqusitionRunState.Idle);
        }

        /// <summary>
        /// Removal requests always report failure.
        /// </summary>
        public Task<bool> RemoveSample(Guid sequenceId, Guid sampleId)
        {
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

        public bool RaiseUserError() => false;

        public bool IsMsSimulatorConfigured() => false;

        /// <summary>
        /// Group mappings and AcquireX submission brackets are accepted and ignored.
        /// </summary>
        public void AddGroupInfoMapping(string id, (string, IExperiment) groupInfo)
        {
        }

        public void RemoveGroupInfoMapping(IList<string> ids)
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
#pragma warning restore CS0067
