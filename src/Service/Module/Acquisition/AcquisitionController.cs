/*
 * Wraps the acquisition manager so callers can submit experiments, insert or delete queued
 * injections, pause, resume, start and stop runs, and answer card-location requests. It also turns
 * acquisition-service notifications into AcqEventArgs on EventStream and into run-monitor,
 * system-monitor and sequence-data events. The shared state is _submittedExperimentInfo, a cache
 * of sequence info keyed by experiment id that handlers refresh from the service, together with
 * _runningExperimentId, which SequenceStart sets and SequenceComplete clears; most queue edits act
 * on that running experiment. Public calls and monitor handlers mostly block on manager tasks
 * through Result, and RaiseEvent pushes each notification to subscribers synchronously on a pool
 * thread. A reset event holds off Resume(true) and ExperimentEnded while a submission is marked in
 * progress, and a counter makes the run start only after SequenceStart plus two later triggers.
 */
namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Autofac;

    using Microsoft.Extensions.Logging;

    using TNGVIExtDataContracts;

    using Xcalibur.Common.Models;
    using Xcalibur.Common.Models.Attributes;
    using Xcalibur.Common.Models.DeviceSystem.Events;
    using Xcalibur.Common.Models.DeviceSystem.Models;
    using Xcalibur.Common.Models.Experiment;
    using Xcalibur.Common.Models.Experiment.Capabilities;
    using Xcalibur.Common.Models.Experiment.Constants;
    using Xcalibur.Common.Models.Experiment.Events;
    using Xcalibur.Common.Models.Extensions;
    using Xcalibur.Common.Models.SequenceData;
    using Xcalibur.Common.Models.SequenceData.Events;
    using Xcalibur.Common.Models.SequenceData.Models;
    using Xcalibur.Service.Contracts;
    using Xcalibur.Service.Contracts.Acquisition;
    using Xcalibur.Service.Contracts.Auditing;
    using Xcalibur.Service.Module.Acquisition.AcquisitionEventArgs;
    using Xcalibur.Service.Module.Acquisition.Constants;
    using Xcalibur.Service.Module.Acquisition.Interfaces;
    using Xcalibur.Service.Module.ViExtension.Clients;
    using Xcalibur.Service.Utilities;

    /// <summary>
    /// Provides an adaption layer over Acquisition SDK.
    /// </summary>
    public class AcquisitionController : DisposableObject, IAcquisitionController, IStartable
    {
        /// <summary>
        /// Values for _readyToStartRun. After each SequenceStart, StartExperimentRun increments the
        /// counter from NotReadyToStart and starts the run when an increment reaches ReadyToStart,
        /// so exactly two calls are needed.
        /// </summary>
        private const int NotReadyToStart = 0;
        private const int ReadyToStart = 2;
        /// <summary>
        /// States of _isExperimentFirstStart. SequenceStart sets ExperimentIsFirstStarting, and
        /// StartExperimentRun moves it to ExperimentIsRunning once it has started the run; from
        /// then on further calls neither count nor start anything.
        /// </summary>
        private const int ExperimentIsNotStarted = 0;
        private const int ExperimentIsFirstStarting = 1;
        private const int ExperimentIsRunning = 2;
        /// <summary>
        /// Initial value of ViExtEventRequestTimeout, which is passed to
        /// RaiseNominalFlowGradientRequest when a run state of UpdatedPreloadStarted arrives.
        /// </summary>
        private const int DefaultViExtEventRequestTimeoutFiveSeconds = 5;

        private readonly IAcquisitionManager _acquisitionManager;
        private readonly IAcquisitionMonitorProvider _acqMonitorProvider;
        /// <summary>
        /// Receives run events, run-state changes, pause and resume changes, and injection acquire
        /// start and end events from the handlers below.
        /// </summary>
        private readonly IExperimentRunMonitor _experimentRunMonitor;
        /// <summary>
        /// Receives the busy or idle state of the queue, every acquisition-service state change and
        /// every device-status change.
        /// </summary>
        private readonly ISubjectWrapper<Xcalibur.Common.Models.DeviceSystem.Events.DeviceSystemEventArgsBase> _systemMonitor;
        private readonly ILogger _logger;
        private readonly IAuditTrailManager _auditTrailManager;
        /// <summary>
        /// Receives sequence-list and sample-change events, each carrying the latest sequence info
        /// fetched from the service.
        /// </summary>
        private readonly ISubjectWrapper<Xcalibur.Common.Models.SequenceData.SequenceDataEventArgsBase> _sequenceDataMonitor;
        /// <summary>
        /// Cache of sequence info per experiment id. Entries are added for sequences whose
        /// OtherSequenceData has IsUsedWorkflow set, replaced on refresh and sample-change events,
        /// and removed on SequenceComplete, when a sequence leaves the queue, or on service
        /// shutdown. Public calls and monitor handlers both read and write it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, AcquisitionSequenceInfo> _submittedExperimentInfo;
        /// <summary>
        /// Source behind EventStream; RaiseEvent pushes every AcqEventArgs through OnNext, so
        /// subscribers run on the pool thread that RaiseEvent uses.
        /// </summary>
        private readonly Subject<AcqEventArgs> _subject = new Subject<AcqEventArgs>();
        /// <summary>
        /// Starts signalled, meaning no submission is in progress. The start-submission method
        /// resets it and the end-submission method sets it again; Resume(true) and ExperimentEnded
        /// wait on it, bounded by the two-minute timeout set in the constructor, before acting.
        /// </summary>
        private readonly ManualResetEvent _signalNoAcquireXSubmissionInProgress = new ManualResetEvent(true);

        /// <summary>
        /// Holds the submit-sequence and prepare-for-run validation info that the two card-location
        /// handlers fill; sequence start, sequence completion and sequence-list changes reset them.
        /// </summary>
        private readonly CardLocMethodValidationHelper _cardLocMethodValidationHelper;
        /// <summary>
        /// Carries card-location requests in and responses out, and also sends the nominal flow
        /// gradient request when preload starts.
        /// </summary>
        private readonly IDetectorDataInfo _detectorDataInfo;

        // dictionary of Id to groupName + experiment
        private Dictionary<string, (string, IExperiment)> _idToGroupInfoDictionary = new Dictionary<string, (string, IExperiment)>();

        /// <summary>
        /// Latest queue snapshot from GetSequenceQueue, taken on each sequence-list change; null or
        /// an empty array means nothing is queued.
        /// </summary>
        private Guid[] _submittedExperimentIds;

        private int _readyToStartRun;
        private int _isExperimentFirstStart;

        /// <summary>
        /// Last AcquireStart message forwarded to the run monitor. A repeat of it is dropped, and
        /// sequence or sample start and completion clear it so the same text can pass again for the
        /// next sample.
        /// </summary>
        private string _lastInstrumentSentMessage;

        // Latest running experiment id.
        private Guid _runningExperimentId;

        /// <summary>
        /// True only while RaiseUserError waits on StopRun; a SampleComplete handled in that window
        /// first raises SampleError for the sample.
        /// </summary>
        private bool _userErrorGenerating;

        /// <summary>
        /// Initializes a new instance of the <see cref="AcquisitionController"/> class.
        /// </summary>
        /// <param name="acquisitionManager">
        /// Injected acquisition manager.
        /// </param>
        /// <param name="acqMonitorProvider">
        /// Injected acquisition monitor provider.
        /// </param>
        /// <param name="experimentRunMonitor">
        /// Injected experiment run monitor.
        /// </param>
        /// <param name="systemMonitor">
        /// Injected system monitor.
        /// </param>
        /// <param name="loggerFactory">
        /// ILoggerFactory for logging.
        /// </param>
        /// <param name="auditTrailManager">
        /// Injected audit trail manager.
        /// </param>
        /// <param name="sequenceDataMonitor">
        /// The sequence Data monitor.
        /// </param>
        /// <param name="detectorDataInfo">
        /// The detector data service.
        /// </param>
        [InjectionConstructor]
        public AcquisitionController(IAcquisitionManager acquisitionManager,
                                     IAcquisitionMonitorProvider acqMonitorProvider,
                                     IExperimentRunMonitor experimentRunMonitor,
                                     ISubjectWrapper<Xcalibur.Common.Models.DeviceSystem.Events.DeviceSystemEventArgsBase> systemMonitor,
                                     ILoggerFactory loggerFactory,
                                     IAuditTrailManager auditTrailManager,
                                     ISubjectWrapper<Xcalibur.Common.Models.SequenceData.SequenceDataEventArgsBase> sequenceDataMonitor,
                                     IDetectorDataInfo detectorDataInfo)
        {
            _acquisitionManager = acquisitionManager;
            _acqMonitorProvider = acqMonitorProvider;

            _experimentRunMonitor = experimentRunMonitor;
            _systemMonitor = systemMonitor;
            // The logger category is the namespace name rather than the class name, so log
            // filtering is by namespace.
            _logger = loggerFactory.CreateLogger(typeof(AcquisitionController).Namespace);

            _auditTrailManager = auditTrailManager;
            _sequenceDataMonitor = sequenceDataMonitor;
            _detectorDataInfo = detectorDataInfo;

            _submittedExperimentInfo = new ConcurrentDictionary<Guid, AcquisitionSequenceInfo>();

            _readyToStartRun = NotReadyToStart;
            _isExperimentFirstStart = ExperimentIsNotStarted;

            _lastInstrumentSentMessage = string.Empty;

            // RaiseEvent checks each delivery against this one-minute limit after the subscribers
            // return.
            RaiseEventTimeout = TimeSpan.FromMinutes(1);
            RaiseEventDelayMs = 0; // only used for test, expected to be 0.
            ViExtEventRequestTimeout = DefaultViExtEventRequestTimeoutFiveSeconds;
            // Longest wait on the submission signal in Resume(true) and ExperimentEnded; once it
            // elapses they proceed anyway.
            SignalNoAcquireXSubmissionInProgressTimeout = TimeSpan.FromMinutes(2);

            // No experiment counts as running until a SequenceStart arrives for a sequence that
            // UpdateSubmittedExperimentInfo accepts.
            _runningExperimentId = Guid.Empty;
            ActiveSampleId = Guid.Empty;

            _cardLocMethodValidationHelper = new CardLocMethodValidationHelper(_logger);

            // Handlers are attached in the constructor, so monitor notifications and card requests
            // can arrive before Start is called.
            SubscribeAcqEvents();
            SubscribeDetectorRequests();
            _logger?.LogInformation($"[AcquisitionController.ctor] [{Thread.CurrentThread.ManagedThreadId}] Created");
        }

        /// <inheritdoc />
        public event Func<string, bool> DeleteExperiment;

        /// <summary>
        /// The cancellation source in RaiseEvent expires after this span and is checked once OnNext
        /// has returned.
        /// </summary>
        internal TimeSpan RaiseEventTimeout { get; set; }

        /// <summary>
        /// Timeout time for ViExtEvent request.
        /// </summary>
        internal int ViExtEventRequestTimeout { get; set; }

        /// <summary>
        /// How long Resume(true) and ExperimentEnded wait for an in-progress submission to end; two
        /// minutes by default.
        /// </summary>
        internal TimeSpan SignalNoAcquireXSubmissionInProgressTimeout { get; set; }

        /// <summary>
        /// Gets or sets the delay between a returned result and subscriber event.
        /// </summary>
        internal int RaiseEventDelayMs { get; set; }

        /// <summary>
        /// Gets or sets ActiveSampleId
        /// </summary>
        internal Guid ActiveSampleId { get; set; }

        /// <inheritdoc />
        public void Start()
        {
            (_acquisitionManager as IStartable)?.Start();
        }

        #region IAcquisitionController api

        /// <inheritdoc />
        public bool Submit(string jobId, IExperiment experiment, out string error)
        {
            // Returns false with error text when the experiment is null, when the manager rejects
            // the sequence (its message is appended on a new line), or when anything throws, in
            // which case error holds the exception message.
            var ret = false;
            error = string.Empty;

            try
            {
                _logger?.LogInformation($"[AcquisitionController.Submit] [{Thread.CurrentThread.ManagedThreadId}] number of injection {experiment?.Injections?.Count}");

                if (experiment != null)
                {
                    ret = _acquisitionManager.SubmitSequence(jobId, experiment, out string exMsg);
                    if (!ret)
                    {
                        error = $"AcquireX experiment submission failed{Environment.NewLine}{(string.IsNullOrWhiteSpace(exMsg) ? string.Empty : exMsg)}";
                        _logger?.LogError($"[AcquisitionController.Submit] [{Thread.CurrentThread.ManagedThreadId}] {error}");
                    }
                }
                else
                {
                    error = $"[AcquisitionController.Submit] experiment cannot be null";
                    _logger?.LogError($"[AcquisitionController.Submit] [{Thread.CurrentThread.ManagedThreadId}] {error}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"[AcquisitionController.Submit] [{Thread.CurrentThread.ManagedThreadId}]");
                error = ex.Message;
            }

            return ret;
        }

        /// <inheritdoc />
        public bool InsertInjection(string jobId, IExperiment experiment, Guid injectionId, out string error)
        {
            // Requeues one injection of the running experiment at the queue index of its latest
            // entry, reusing that entry's original raw file name and display row. activeIndex
            // stays -1 until that entry is found, which doubles as the not-found signal below.
            var ret = false;
            var activeIndex = -1;
            error = string.Empty;

            try
            {
                // The null-conditional Count lets a null Injections list through this check; only
                // a null experiment or an empty list is rejected here.
                if ((experiment == null) || (experiment.Injections?.Count < 1))
                {
                    error = $"[AcquisitionController.InsertInjection] experiment cannot be null or no injection";
                    _logger?.LogError($"[AcquisitionController.InsertInjections] [{Thread.CurrentThread.ManagedThreadId}] {error}");
                    return false;
                }

                SampleInformationModel sampleInfoModel = null;

                // Only the running experiment is searched, so with no running experiment the
                // lookup fails and the method returns false below.
                if (_submittedExperimentInfo.TryGetValue(_runningExperimentId, out var experimentInfo))
                {
                    // LastOrDefault takes the latest queue entry when several entries share the
                    // injection id.
                    sampleInfoModel = experimentInfo.AcquisitionSamples.LastOrDefault(s => s.InjectionId == injectionId);

                    if (sampleInfoModel != null)
                    {
                        activeIndex = experimentInfo.AcquisitionSamples.IndexOf(sampleInfoModel);
                        // A still-pending entry will run anyway, so nothing is inserted and the
                        // call reports success.
                        if (sampleInfoModel.Status == SampleRunStatus.Pending)
                        {
                            return true;
                        }

                        if (sampleInfoModel.Status == SampleRunStatus.Running)
                        {
                            // The assignment inside the log call also sets the out error handed
                            // back to the caller.
                            _logger?.LogError(error = $"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] Current injection is still active, CANNOT BE REINJECTED");
                            return false;
                        }
                    }
                }

                if (activeIndex == -1 || sampleInfoModel == null)
                {
                    _logger?.LogError(error = $"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] Not able to locate the sequence info record");
                    return false;
                }

                var injection = experiment.Injections?.FirstOrDefault(inj => inj.Id == injectionId);
                if (injection == null)
                {
                    _logger?.LogError(error = $"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] There is no injection for reinject");
                    return false;
                }

                _logger?.LogInformation(error = $"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] reinject index # {activeIndex}, injection id {injectionId}");

                // The new entry writes to the raw file name of the located entry, with .raw added
                // for the with-extension form.
                injection.RawFileNameWithoutExtension = sampleInfoModel.OriginalRawFileNameWithoutExtension;
                injection.RawFileNameWithExtension = sampleInfoModel.OriginalRawFileNameWithoutExtension + ".raw";

                // InsertSample overwrites error; on failure the text is wrapped below with a fixed
                // prefix, and an empty manager message leaves only the prefix.
                ret = _acquisitionManager.InsertSample(_runningExperimentId,  jobId, experiment, injection, activeIndex, sampleInfoModel.DisplayRowNumber, out error);
                if (!ret)
                {
                    error = $"AcquireX experiment insert samples failed{Environment.NewLine}{(string.IsNullOrWhiteSpace(error) ? string.Empty : error)}";
                    _logger?.LogError($"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] {error}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"[AcquisitionController.InsertInjections] [{Thread.CurrentThread.ManagedThreadId}]");
                error = ex.Message;
            }

            return ret;
        }

        /// <inheritdoc />
        public bool InsertInjectionAtReferenceInjection(string jobId, IExperiment experiment, IList<(Guid, string)> injectionsToBeInserted, Guid referenceInjectionId, out string error)
        {
            // Inserts each listed injection, with the raw file name given beside it, at one index
            // taken from the reference injection's latest queue entry; every insert uses that same
            // index. An empty list leaves ret false, so the call reports failure.
            var ret = false;
            var activeIndex = -1;
            error = string.Empty;

            try
            {
                if ((experiment == null) || (experiment.Injections?.Count < 1))
                {
                    error = $"[AcquisitionController.InsertInjection] experiment cannot be null or no injection";
                    _logger?.LogError($"[AcquisitionController.InsertInjections] [{Thread.CurrentThread.ManagedThreadId}] {error}");
                    return false;
                }

                SampleInformationModel sampleInfoModel = null;

                if (_submittedExperimentInfo.TryGetValue(_runningExperimentId, out var experimentInfo))
                {
                    sampleInfoModel = experimentInfo.AcquisitionSamples.LastOrDefault(s => s.InjectionId == referenceInjectionId);

                    if (sampleInfoModel != null)
                    {
                        activeIndex = experimentInfo.AcquisitionSamples.IndexOf(sampleInfoModel);

                        // if the 'referenceInjection' is pending the newly inserted injection goes before it
                        if (sampleInfoModel.Status == SampleRunStatus.Pending)
                        {
                            // Example: a pending reference at index 4 gives insert index 3 for
                            // every listed injection, while a finished reference at index 4 keeps
                            // index 4.
                            activeIndex--;
                        }

                        if (sampleInfoModel.Status == SampleRunStatus.Running)
                        {
                            _logger?.LogError(error = $"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] Current injection is still active, CANNOT BE REINJECTED");
                            return false;
                        }
                    }
                }

                if (activeIndex == -1 || sampleInfoModel == null)
                {
                    _logger?.LogError(error = $"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] Not able to locate the sequence info record");
                    return false;
                }

                // Captured before the loop because sampleInfoModel is reassigned to each inserted
                // injection's own entry inside it.
                var referenceStatus = sampleInfoModel.Status;
                foreach (var injectionToInsert in injectionsToBeInserted)
                {
                    var injectionId = injectionToInsert.Item1;
                    var originalRawFileNameWithoutExtension = injectionToInsert.Item2;

                    // if 'referenceInjection' is Pending, it has been changed to Running status already because we inserted it inside an ADS group: just skip it
                    if (injectionId == referenceInjectionId && referenceStatus == SampleRunStatus.Pending)
                    {
                        continue;
                    }

                    var injection = experiment.Injections?.FirstOrDefault(inj => inj.Id == injectionId);
                    if (injection == null)
                    {
                        _logger?.LogError(error = $"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] There is no injection for reinject");
                        return false;
                    }

                    _logger?.LogInformation(error = $"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] reinject index # {activeIndex}, injection id {injectionId}");

                    injection.RawFileNameWithoutExtension = originalRawFileNameWithoutExtension;
                    injection.RawFileNameWithExtension = originalRawFileNameWithoutExtension + ".raw";
                    // Each inserted injection must already have an entry in the cached queue; its
                    // own display row number, not the reference's, goes to InsertSample.
                    sampleInfoModel = experimentInfo.AcquisitionSamples.LastOrDefault(s => s.InjectionId == injectionId);
                    if (sampleInfoModel == null)
                    {
                        error = $"Cannot find Sample status of {injectionId}";
                        _logger?.LogError($"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] {error}");
                        return false;
                    }

                    // A failure ends the loop at once, so injections earlier in the list stay
                    // inserted while later ones are not attempted.
                    ret = _acquisitionManager.InsertSample(_runningExperimentId, jobId, experiment, injection, activeIndex, sampleInfoModel.DisplayRowNumber, out error);
                    if (!ret)
                    {
                        error = $"AcquireX experiment insert samples failed{Environment.NewLine}{(string.IsNullOrWhiteSpace(error) ? string.Empty : error)}";
                        _logger?.LogError($"[AcquisitionController.InsertInjection] [{Thread.CurrentThread.ManagedThreadId}] {error}");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"[AcquisitionController.InsertInjections] [{Thread.CurrentThread.ManagedThreadId}]");
                error = ex.Message;
            }

            return ret;
        }

        /// <inheritdoc />
        public bool DeleteAllPendingInjections()
        {
            // Deletes every pending entry of the running experiment except the hidden sample,
            // writing one audit record per deleted row. Returns true when the service is
            // disconnected or nothing was pending, false when no running experiment is cached or
            // it has no samples, and otherwise the RemoveSamples result.
            try
            {
                if (!_acquisitionManager.IsConnected)
                {
                    _logger?.LogInformation($"AcquisitionController.DeleteAllPendingInjections: acquisition service is down");
                    return true;
                }

                // Update current sequence information before deleting
                if (_submittedExperimentInfo.TryGetValue(_runningExperimentId, out var currentSequence))
                {
                    // get the latest sample info
                    currentSequence = RefreshExperimentInfo(_runningExperimentId) ?? currentSequence;

                    // If the refresh returns null, the cached entry found above is used instead.
                    var samples = currentSequence.AcquisitionSamples;
                    if (samples != null && samples.Count > 0)
                    {
                        var deleteRecordLst = new List<Tuple<string, string, string>>();
                        var samplesToDelete = new List<Guid>();
                        var sampleNum = samples.Count;
                        for (var i = 0; i < sampleNum; i++)
                        {
                            var sample = samples[i];
                            if (sample.Status == SampleRunStatus.Pending)
                            {
                                // Hidden Sample will be the last injection and it cannot be deleted, and its status will always be Pending
                                if (sample.Id != HiddenInjection.AcquisitionSampleId)
                                {
                                    samplesToDelete.Add(sample.Id);
                                    // Audit rows are 1-based positions in the full sample list, so
                                    // a pending sample at index 2 is logged as row 3.
                                    var rowNum = i + 1;
                                    deleteRecordLst.Add(new Tuple<string, string, string>($"Acquisition Queue, Sequence file name: {currentSequence.WorkingSequenceFileName}, row: {rowNum} Deleted", string.Empty, string.Empty));
                                }
                            }
                        }

                        if (deleteRecordLst.Count > 0)
                        {
                            // The audit records are committed before removal, so they are written
                            // even if RemoveSamples later fails.
                            _auditTrailManager.LogEventRecordsAndCommit(deleteRecordLst);
                        }

                        _logger?.LogInformation($"[AcquisitionController.DeleteAllPendingInjections] [{Thread.CurrentThread.ManagedThreadId}] number of injections deleted (including the hidden injection) - {samplesToDelete.Count}");

                        // Need to pause the queue to remove.
                        _acquisitionManager.Pause();
                        // With nothing to delete the remove call is skipped and the result counts
                        // as success; otherwise this blocks on the manager task.
                        var isDeleted = samplesToDelete.Count <= 0 || _acquisitionManager.RemoveSamples(_runningExperimentId, samplesToDelete.ToArray()).Result;
                        _acquisitionManager.Pause();

                        return isDeleted;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and turns into a false return.
                _logger?.LogError(ex, $"[AcquisitionController.DeleteAllPendingInjections] [{Thread.CurrentThread.ManagedThreadId}]");
            }

            _logger?.LogInformation($"[AcquisitionController.DeleteAllPendingInjections] [{Thread.CurrentThread.ManagedThreadId}] experiment id {_runningExperimentId} EXIT");
            return false;
        }

        /// <inheritdoc />
        public bool DeletePendingExperiment(string jobId)
        {
            // A disconnected service counts as success, so callers can continue without it.
            if (!_acquisitionManager.IsConnected)
            {
                _logger?.LogInformation($"AcquisitionController.DeletePendingExperiment: Job ID {jobId},  acquisition service is down");
                return true;
            }

            var isDeleted = false;
            // Maps the job id to a cached experiment id by scanning
            // OtherSequenceData.ExperimentJobId; an unknown job gives Guid.Empty, the lookup below
            // fails and the method returns false.
            var experimentId = GetExperimentIdByJobId(jobId);
            _logger?.LogInformation($"[AcquisitionController.DeletePendingExperiment] [{Thread.CurrentThread.ManagedThreadId}] experiment id {experimentId}, job id {jobId} ENTER");

            if (_submittedExperimentInfo.TryGetValue(experimentId, out var experimentInfo))
            {
                var samples = experimentInfo.AcquisitionSamples;

                if (samples != null && samples.Count > 0)
                {
                    var deleteRecordLst = new List<Tuple<string, string, string>>();
                    var totalSample = samples.Count;

                    // Unlike the pending-only deletes, every non-hidden row is audited whatever
                    // its status, since the whole sequence is removed below.
                    for (var i = 0; i < totalSample; i++)
                    {
                        var sample = samples[i];
                        var rowNum = i + 1;
                        if (sample.Id != HiddenInjection.AcquisitionSampleId)
                        {
                            deleteRecordLst.Add(new Tuple<string, string, string>($"Acquisition Queue, Sequence file name: {experimentInfo.WorkingSequenceFileName}, row: {rowNum} Deleted", string.Empty, string.Empty));
                        }

                    }

                    if (deleteRecordLst.Count > 0)
                    {
                        _auditTrailManager.LogEventRecordsAndCommit(deleteRecordLst);
                    }
                }

                _logger?.LogInformation($"[AcquisitionController.Delete Pending experiment] [{Thread.CurrentThread.ManagedThreadId}] call Delete Experiment, experiment id {experimentId}");
                // Removal happens even when the cached sample list is null or empty; the return
                // value is the RemoveSequence result, obtained by blocking.
                isDeleted = _acquisitionManager.RemoveSequence(experimentId).Result;
            }

            _logger?.LogInformation($"[AcquisitionController.Delete Pending experiment] [{Thread.CurrentThread.ManagedThreadId}] experiment id {experimentId}, job id {jobId} EXIT");

            return isDeleted;
        }

        /// <inheritdoc />
        public bool DeleteInjectionsSkipTo(Guid injectionId)
        {
            // Skips ahead by deleting the pending entries that come before the first pending entry
            // whose InjectionId matches. Non-pending entries are passed over, the hidden sample is
            // kept, and if no pending entry matches, every pending non-hidden entry is deleted. It
            // works on the cached list without refreshing it.
            try
            {
                if (_submittedExperimentInfo.TryGetValue(_runningExperimentId, out var currentSequence))
                {
                    var samples = currentSequence.AcquisitionSamples;
                    if (samples != null && samples.Count > 0)
                    {
                        var deleteRecordLst = new List<Tuple<string, string, string>>();
                        var samplesToDelete = new List<Guid>();
                        var sampleNum = samples.Count;
                        for (var i = 0; i < sampleNum; i++)
                        {
                            var sample = samples[i];
                            if (sample.Status != SampleRunStatus.Pending)
                            {
                                continue;
                            }

                            // The matching entry itself is kept and the scan stops here, leaving
                            // later entries untouched.
                            if (sample.InjectionId == injectionId)
                            {
                                break;
                            }

                            if (sample.Id != HiddenInjection.AcquisitionSampleId)
                            {
                                samplesToDelete.Add(sample.Id);
                                var rowNum = i + 1;
                                deleteRecordLst.Add(new Tuple<string, string, string>($"Acquisition Queue, Sequence file name: {currentSequence.WorkingSequenceFileName}, row: {rowNum} Deleted", string.Empty, string.Empty));
                            }
                        }

                        if (deleteRecordLst.Count > 0)
                        {
                            _auditTrailManager.LogEventRecordsAndCommit(deleteRecordLst);
                        }

                        if (samplesToDelete.Count > 0)
                        {
                            _logger?.LogInformation($"[AcquisitionController.DeleteInjectionsSkipTo] [{Thread.CurrentThread.ManagedThreadId}] number of injections deleted - {samplesToDelete.Count}");
                            // Set before removal so that, for sequences flagged as submissions,
                            // the sample-change handling that finds these samples gone does not
                            // raise SequenceDeleted; OnSampleChanged clears the flag after
                            // comparing.
                            currentSequence.IsDeletedSkipTo = true;
                            return _acquisitionManager.RemoveSamples(_runningExperimentId, samplesToDelete.ToArray()).Result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"[AcquisitionController.DeleteInjectionsSkipTo] [{Thread.CurrentThread.ManagedThreadId}]");
            }

            // False when no running experiment is cached, it has no samples, nothing qualified for
            // deletion, or an exception was logged.
            return false;
        }

        /// <inheritdoc />
        public bool IsPaused()
        {
            if (_acquisitionManager.IsPaused())
            {
                _logger?.LogDebug($"[AcquisitionController.IsPaused] [{Thread.CurrentThread.ManagedThreadId}] is ok");
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool Pause()
        {
            // Blocks on the manager task; a false result is returned without logging.
            var task = _acquisitionManager.Pause();
            if (task.Result)
            {
                _logger?.LogInformation($"[AcquisitionController.Pause] [{Thread.CurrentThread.ManagedThreadId}] is ok");
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool Resume(bool isExperimentEnding = false)
        {
            // wait till all submission or Injection insert are done before resuming after pause
            if (isExperimentEnding)
            {
                // WaitOne returns false on timeout and that result is ignored, so resuming goes
                // ahead after at most the timeout either way.
                _signalNoAcquireXSubmissionInProgress.WaitOne(SignalNoAcquireXSubmissionInProgressTimeout);
            }

            var result = ResumeExperimentAcqService();
            // Counts as one of the two triggers StartExperimentRun needs after a SequenceStart;
            // the run starts only on the second one.
            StartExperimentRun();
            return result;
        }

        /// <inheritdoc />
        public bool ResumeExperimentAcqService()
        {
            // Resumes the queue only; unlike Resume it neither waits on the submission signal nor
            // counts toward starting the run.
            var task = _acquisitionManager.Resume();
            if (task.Result)
            {
                _logger?.LogInformation($"[ResumeExperimentAcqService.Resume] [{Thread.CurrentThread.ManagedThreadId}] is ok");
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool StartRun()
        {
            // Blocks until the manager answers; true only when the start request succeeded.
            var task = _acquisitionManager.StartRun();
            if (task.Result)
            {
                _logger?.LogInformation($"[AcquisitionController.StartRun] [{Thread.CurrentThread.ManagedThreadId}] is ok");
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool StopRun()
        {
            var task = _acquisitionManager.StopRun();
            if (task.Result)
            {
                _logger?.LogInformation($"[AcquisitionController.StopRun] [{Thread.CurrentThread.ManagedThreadId}] is ok");
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public bool RaiseUserError()
        {
            // The flag is true only while the blocking StopRun call runs, so only SampleComplete
            // events handled during that wait become errors; finally clears it even if StopRun
            // throws.
            try
            {
                _userErrorGenerating = true;
                return StopRun();
            }
            finally
            {
                _userErrorGenerating = false;
            }
        }


        /// <inheritdoc />
        public bool IsMsSimulatorConfigured()
        {
            return _acquisitionManager.IsMsSimulatorConfigured();
        }

        /// <inheritdoc />
        public void StartAcquireXExperimentSubmission()
        {
            _logger?.LogInformation($"AcquisitionController.StartAcquireXExperimentSubmission");
            // Resetting blocks waiters in Resume(true) and ExperimentEnded until the matching end
            // call or their timeout.
            _signalNoAcquireXSubmissionInProgress.Reset();
        }

        /// <inheritdoc />
        public void EndAcquireXExperimentSubmission()
        {
            _logger?.LogInformation($"AcquisitionController.EndAcquireXExperimentSubmission");
            // Setting releases every waiter, and the event stays signalled until the next start
            // call.
            _signalNoAcquireXSubmissionInProgress.Set();
        }

        /// <summary>
        /// Handler for GHCardLocationForMethodValidationRequest 
        /// </summary>
        /// <param name="obj">
        /// GHCardLocationForMethodValidationRequest the request object
        /// </param>
        /// <param name="messageTimeStamp">
        /// Time stamp when message was sent
        /// </param>
        internal void CardLocationForMethodValidationRequestHandler(object obj, DateTime messageTimeStamp)
        {
            // A null request or one of any other type is only logged; no response is sent for it.
            if (obj is not GHCardLocationForMethodValidationRequest request)
            {
                _logger?.LogInformation($"CardLocationForMethodValidationRequestHandler: received null or different response type.");
                return;
            }

            _logger?.LogInformation($"CardLocationForMethodValidationRequestHandler: received GHCardLocationForMethodValidationRequest: {request.MethFilename ?? string.Empty}, {request.SequenceFilename ?? string.Empty}, {request.SequenceRowID}");

            // A missing path becomes empty, fails the existence check below and yields the
            // sequence-file-not-found error.
            var fullSampleFilePath = request.SequenceFilename ?? string.Empty;
            var rowId = request.SequenceRowID;

            // This validation info is filled by the capability read, used by the location lookup,
            // and reset on any error or on a sequence-list change.
            var validationInfo = _cardLocMethodValidationHelper.DeviceSubmitSeqMethodValidationInfo;

            var response = new GHCardLocationForMethodValidationResponse
            {
                DeviceID = ListenerConstants.XCaliburViExtClientId,
                RequestID = request.RequestID,
            };

            try
            {
                if (!string.IsNullOrWhiteSpace(fullSampleFilePath) && File.Exists(fullSampleFilePath))
                {
                    // An empty ErrorID means success; each later step runs only if the step before
                    // left ErrorID empty.
                    response.ErrorID = _cardLocMethodValidationHelper.
                        GetGhInfoCapabilityFromSequenceFile(fullSampleFilePath, rowId, validationInfo);

                    if (string.IsNullOrWhiteSpace(response.ErrorID))
                    {
                        response.IsTandem = validationInfo.
                            GhSeqCapabilityInfo.RunMode == GhInfoCapability.GhRunMode.Tandem;

                        // Fail-over is reported only in tandem mode; any other run mode reports
                        // false whatever the sequence setting.
                        response.IsFailOverModeEnabled = response.IsTandem && validationInfo.
                            GhSeqCapabilityInfo.FailOverMode == GhInfoCapability.GhFailOverMode.Enabled;

                        response.ErrorID = _cardLocMethodValidationHelper.GetSubmitSequenceCardLocation(rowId, out var location);
                        if (string.IsNullOrWhiteSpace(response.ErrorID))
                        {
                            response.Location = location;
                        }
                    }
                }
                else
                {
                    response.ErrorID = ErrorStrings.SequenceFileNotFound;
                    _logger?.LogError($"CardLocationForMethodValidationRequestHandler: sequence file not found {fullSampleFilePath}");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a fixed error id; the finally block still resolves it to a
                // message and sends the response.
                response.ErrorID = ErrorStrings.FailToFetchCardPosition;
                _logger?.LogError($"CardLocationForMethodValidationRequestHandler: sequence file: {fullSampleFilePath}, row ID: {rowId}, {ex.ToMessageAndCompleteStacktrace()}");
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(response.ErrorID))
                {
                    // Clearing the validation info on error keeps its capability data from
                    // carrying over into the next request.
                    validationInfo.Reset();
                    response.Error = _cardLocMethodValidationHelper.GetErrorMessageByErrorId(response.ErrorID, fullSampleFilePath);
                }

                // Ensure we always respond back! Do not throw a exception and do not respond with null!
                _logger?.LogInformation($"RaiseGhCardLocationForMethodValidationResponse: {response.Location}, {response.IsTandem}, {response.IsFailOverModeEnabled}, {response.ErrorID ?? string.Empty}, {response.Error ?? string.Empty}");
                // Sent in finally, so every request of the right type gets exactly one response,
                // error or not.
                _detectorDataInfo.RaiseGhCardLocationForMethodValidationResponse(response, new List<Contracts.Constants.RecipientType>() { Contracts.Constants.RecipientType.AcquireX });
            }
        }

        /// <summary>
        /// Handler for GHCurrentCardRequest 
        /// </summary>
        /// <param name="obj">
        /// GHCurrentCardRequest the request object
        /// </param>
        /// <param name="messageTimeStamp">
        /// Time stamp when message was sent
        /// </param>
        internal void CurrentCardRequestHandler(object obj, DateTime messageTimeStamp)
        {
            // A null request or one of any other type is only logged and gets no response.
            if (obj is not GHCurrentCardRequest request)
            {
                _logger?.LogInformation($"CurrentCardRequestHandler: received null or different response type.");
                return;
            }

            _logger?.LogInformation($"CurrentCardRequestHandler: received GHCurrentCardRequest");

            // Uses the prepare-for-run validation info, which SequenceStart and SequenceComplete
            // reset.
            var validationInfo = _cardLocMethodValidationHelper.DevicePrepareForRunMethodValidationInfo;

            // When the running experiment is not cached, the request is dropped with no response
            // at all.
            if (_submittedExperimentInfo.TryGetValue(_runningExperimentId, out var experimentInfo))
            {
                var sampleFilePath = experimentInfo.WorkingSequenceFileName;
                var userLabels = experimentInfo.ExperimentUserLabels;

                var response = new GHCurrentCardResponse
                {
                    DeviceID = ListenerConstants.XCaliburViExtClientId,
                    RequestID = request.RequestID,
                };

                try
                {
                    // Reads capability data from the experiment's user labels and working sequence
                    // file for the active sample.
                    response.ErrorID = _cardLocMethodValidationHelper.
                        GetGhInfoCapabilityFromExpUserLabels(userLabels, sampleFilePath, validationInfo, _runningExperimentId, ActiveSampleId);

                    if (string.IsNullOrWhiteSpace(response.ErrorID))
                    {
                        // The cached sample list is stored on the validation info before locations
                        // are looked up by index.
                        var samples = validationInfo.Samples = experimentInfo.AcquisitionSamples;
                        var sampleNum = samples.Count;

                        // Stays null when the active sample is last or the next lookup fails; the
                        // log then prints a placeholder instead of a location.
                        response.NextSampleCardLocation = null;

                        for (var i = 0; i < sampleNum; ++i)
                        {
                            var sample = samples[i];

                            // Only the entry matching ActiveSampleId, set on SampleStart and
                            // cleared on SampleComplete, is handled; if none matches, the response
                            // goes out with Location left at its default and no error.
                            if (sample.Id != ActiveSampleId)
                            {
                                continue;
                            }

                            response.IsTandem = validationInfo.
                                GhSeqCapabilityInfo.RunMode == GhInfoCapability.GhRunMode.Tandem;

                            response.IsFailOverModeEnabled = response.IsTandem && validationInfo.
                                GhSeqCapabilityInfo.FailOverMode == GhInfoCapability.GhFailOverMode.Enabled;

                            response.ErrorID = _cardLocMethodValidationHelper.
                                GetPrepareForRunCardLocation(i, out var location);

                            if (!string.IsNullOrWhiteSpace(response.ErrorID))
                            {
                                break;
                            }

                            response.Location = location;

                            var nextSampleIndex = i + 1;
                            // Example: with 5 samples and the active one at index 3, the next
                            // location comes from index 4; with the active one at index 4 there is
                            // no next lookup.
                            if (nextSampleIndex < sampleNum)
                            {
                                // A failed next lookup sets ErrorID even though Location was
                                // already filled, so the response as a whole is reported as an
                                // error.
                                response.ErrorID = _cardLocMethodValidationHelper.
                                    GetPrepareForRunCardLocation(nextSampleIndex, out var nextCardLocation);

                                if (string.IsNullOrWhiteSpace(response.ErrorID))
                                {
                                    response.NextSampleCardLocation = nextCardLocation;
                                }
                            }

                            break; // Finished handling the injection. Now send the response back already.
                        }
                    }  
                }
                catch (Exception ex)
                {
                    response.ErrorID = ErrorStrings.FailToFetchCardPosition;
                    _logger?.LogError($"CurrentCardRequestHandler: sequence file: {sampleFilePath}, active sample ID: {ActiveSampleId}, {ex.ToMessageAndCompleteStacktrace()}");
                }
                finally
                {
                    if (!string.IsNullOrWhiteSpace(response.ErrorID))
                    {
                        validationInfo.Reset();
                        response.Error = _cardLocMethodValidationHelper.GetErrorMessageByErrorId(response.ErrorID, sampleFilePath);
                    }

                    // Ensure we always respond back! Do not throw a exception and do not respond with null!
                    var nextSampleCardPosAsString = response.NextSampleCardLocation.HasValue ?
                        $"{response.NextSampleCardLocation}" :
                        "No next sample loc";

                    _logger?.LogInformation($"RaiseGhCurrentCardResponse: {response.Location}, {nextSampleCardPosAsString}, {response.IsTandem}, {response.IsFailOverModeEnabled}, {response.ErrorID ?? string.Empty}, {response.Error ?? string.Empty}");
                    _detectorDataInfo.RaiseGhCurrentCardResponse(response, new List<Contracts.Constants.RecipientType>() { Contracts.Constants.RecipientType.AcquireX });
                }
            }
        }

        /// <summary>
        /// Sets up subscribers for method validation requests from AcquireX.
        /// </summary>
        private void SubscribeDetectorRequests()
        {
            // Routes the two detector request kinds to the handlers above; each handler receives
            // the message object and its timestamp.
            _detectorDataInfo.SubscribeGhCardLocationForMethodValidationRequest(CardLocationForMethodValidationRequestHandler);
            _detectorDataInfo.SubscribeGhCurrentCardRequest(CurrentCardRequestHandler);

            _logger?.LogInformation($"[AcquisitionController.SubscribeDetectorRequests] [{Thread.CurrentThread.ManagedThreadId}] CardLocationForMethodValidationRequestHandler and CurrentCardRequestHandler");
        }

        /// <summary>
        /// Fetches the queue entry from the service, blocking on the task, and returns its raw file
        /// name with .raw appended when it has no extension: sample01 becomes sample01.raw while
        /// sample01.raw is returned unchanged. A missing name gives an empty string, and an empty
        /// id throws ArgumentException.
        /// </summary>
        private string GetNameOfInjectionRawFile(Guid experimentId, Guid acquisitionSampleId)
        {
            // validate if allGuids of sequence and acquisitionSample.
            if ((experimentId == Guid.Empty) || (acquisitionSampleId == Guid.Empty))
            {
                _logger?.LogError($"[AcquisitionController.GetNameOfInjectionRawFile] [{Thread.CurrentThread.ManagedThreadId}] The input parameters (sequenceId and acquisitionSampleId) cannot be null or empty");
                throw new ArgumentException("AcquisitionController.GetNameOfInjectionRawFile - The input parameters (experimentId and acquisitionSampleId) cannot be null or empty");
            }

            var task = _acquisitionManager.GetSampleInformation(experimentId, acquisitionSampleId);
            var model = task.Result;

            var fileName = !string.IsNullOrWhiteSpace(model?.RawFileName) ? model.RawFileName : string.Empty;
            if (string.IsNullOrEmpty(fileName))
            {
                _logger?.LogError($"[AcquisitionController.GetNameOfInjectionRawFile] [{Thread.CurrentThread.ManagedThreadId}] there is no raw file name");
            }
            else
            {
                if (!Path.HasExtension(fileName))
                {
                    fileName += ".raw";
                }
            }

            return fileName;
        }

        /// <summary>
        /// Maps an experiment id to its group information.
        /// </summary>
        /// <param name="id">
        /// The id of the experiment.
        /// </param>
        /// <param name="groupInfo">
        /// The groupInfo to be added. The tuple contains the group name and the ADS experiment.
        /// </param>
        public void AddGroupInfoMapping(string id, (string, IExperiment) groupInfo)
        {
            // Group names that contain GroupIdForV0100, in any letter case, are never mapped, so
            // their run messages keep the plain form.
            if (groupInfo.Item1.IndexOf("GroupIdForV0100", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            // Removing first lets Add replace an existing mapping without the duplicate-key
            // exception Dictionary.Add would throw.
            RemoveOneGroupNameMapping(id);

            _idToGroupInfoDictionary.Add(id, groupInfo);
        }

        /// <summary>
        /// Removes the group information mappings of the given experiment ids.
        /// </summary>
        /// <param name="ids">
        /// The list of ids of the experiment.
        /// </param>
        public void RemoveGroupInfoMapping(IList<string> ids)
        {
            // Ids that have no mapping are skipped silently.
            foreach (var id in ids)
            {
                RemoveOneGroupNameMapping(id);
            }
        }

        /// <summary>
        /// Gets the raw file name of an injection of the running experiment.
        /// </summary>
        /// <param name="injectionId">
        /// The injection in scope.
        /// </param>
        /// <returns>
        /// The raw file name.
        /// </returns>
        public string GetNameOfInjectionRawFile(Guid injectionId)
        {
            // validate if injectionId is valid
            if (injectionId == Guid.Empty)
            {
                var str = $"[AcquisitionController.GetNameOfInjectionRawFile] [{Thread.CurrentThread.ManagedThreadId}] The input parameter injection ID cannot be null or empty";
                _logger?.LogError(str);
                throw new ArgumentException(str);
            }

            // If the running experiment is not cached or has no entry for the injection, the
            // sample id stays empty and the private overload throws ArgumentException; it throws
            // as well when no experiment is running.
            var acquisitionSampleId = Guid.Empty;
            if (_submittedExperimentInfo.TryGetValue(_runningExperimentId, out var currentSequence))
            {
                // LastOrDefault picks the latest of several entries that share the injection id.
                var currSample = currentSequence.AcquisitionSamples.LastOrDefault(s => s.InjectionId == injectionId);

                if (currSample != null)
                {
                    acquisitionSampleId = currSample.Id;
                }
            }

            var filename = GetNameOfInjectionRawFile(_runningExperimentId, acquisitionSampleId);
            _logger?.LogInformation($"[AcquisitionController.GetNameOfInjectionRawFile] [{Thread.CurrentThread.ManagedThreadId}] name of the injection raw file : {filename}");

            return filename;
        }

        /// <inheritdoc />
        public void ExperimentEnded(string jobId)
        {
            // With the service disconnected there is nothing to clean up, so the call returns at
            // once.
            if (!_acquisitionManager.IsConnected)
            {
                _logger?.LogInformation($"AcquisitionController.ExperimentEnded: Job ID {jobId},  acquisition service is down");
                return;
            }

            // wait experiment AcquireX submission completion
            _signalNoAcquireXSubmissionInProgress.WaitOne(SignalNoAcquireXSubmissionInProgressTimeout);

            // Guid.Empty means no cached experiment carries this job id, so only a warning is
            // logged.
            var experimentId = GetExperimentIdByJobId(jobId);
            if (experimentId != Guid.Empty)
            {
                // Refreshed first so the status checks and the hidden-sample test below see the
                // service's current list.
                RefreshExperimentInfo(experimentId);
                _submittedExperimentInfo.TryGetValue(experimentId, out var currentSequence);
                var isAcquireXSubmission = currentSequence?.OtherSequenceData.IsAcquireXSubmission ?? false;
                var samples = currentSequence?.AcquisitionSamples;
                if (samples != null && samples.Count > 0)
                {
                    foreach (var sampleModel in samples)
                    {
                        // Only logs: the loop stops at the first non-hidden running or pending
                        // sample and changes nothing.
                        if (sampleModel.Id != HiddenInjection.AcquisitionSampleId && (sampleModel.Status == SampleRunStatus.Running || sampleModel.Status == SampleRunStatus.Pending))
                        {
                            _logger?.LogWarning($"[AcquisitionController.ExperimentEnded] why there's active or pending injection");
                            break; // it is for debugging only, and no need to check the rest samples
                        }
                    }

                    // The hidden sample is recognised only when it is the last entry of the list.
                    var sample = samples.Last();
                    if (sample.Id == HiddenInjection.AcquisitionSampleId)
                    {
                        // Set before removing the hidden sample so that a later sample-change
                        // event that finds it gone does not raise SequenceDeleted;
                        // RefreshExperimentInfo keeps this flag across refreshes.
                        currentSequence.IsNormalEnded = true;
                        _acquisitionManager.RemoveSample(experimentId, HiddenInjection.AcquisitionSampleId); // no need to wait the result
                    }
                    else
                    {
                        // Without a hidden last entry, only sequences flagged as submissions log
                        // an error; other sequences pass silently.
                        if (isAcquireXSubmission) // it should not normally happen.
                        {
                            _logger?.LogError($"[AcquisitionController.ExperimentEnded] [{Thread.CurrentThread.ManagedThreadId}] Failed to delete the hidden injection ");
                        }
                    }
                }
                else
                {
                    _logger?.LogWarning($"[AcquisitionController.ExperimentEnded] why the experiment has no injection");
                }
            }
            else
            {
                _logger?.LogWarning($"[AcquisitionController.ExperimentEnded] no job ID associated with sequence ID, could be caused by restarting Acquisition Service");
            }
        }

        /// <inheritdoc />
        public IObservable<AcqEventArgs> EventStream => _subject.AsObservable();

        #endregion

        #region IAcquisition data observable source.

        /// <inheritdoc />
        public bool CheckIsInjectionInActiveState()
        {
            // Blocks on the manager task, passing an empty string as the argument.
            var task = _acquisitionManager.CheckIsInjectionInActiveState(string.Empty);
            return task.Result;
        }

        #endregion

        #region Suppliers

        /// <inheritdoc />
        public bool IsAcquisitionQueueBusy()
        {
            // Blocks on the queue query; a null result counts as zero sequences, so the queue is
            // busy only when at least one id comes back.
            var queueTask = _acquisitionManager.GetSequenceQueue();
            var sequenceIds = queueTask.Result;
            var numberOfSequence = sequenceIds?.Length ?? 0;

            return numberOfSequence > 0;
        }

        /// <inheritdoc />
        public DeviceDetailStatus[] GetAllDevicesStatus(string instrumentName)
        {
            return _acquisitionManager.GetAllDevicesStatus(instrumentName);
        }

        /// <inheritdoc />
        public async Task SetAllDevicesOperationMode(Common.Models.DeviceSystem.Constants.DeviceOperatingModeEnum mode)
        {
            // The async pass-through members forward to the manager unchanged and use
            // ConfigureAwait(false), so their continuations do not return to a captured context.
            await _acquisitionManager.SetAllDevicesOperationMode(mode).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task SetDeviceOperatingMode(string deviceName, Common.Models.DeviceSystem.Constants.DeviceOperatingModeEnum operatingMode)
        {
            await _acquisitionManager.SetDeviceOperatingMode(deviceName, operatingMode).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public SystemInfo GetSystemInformation()
        {
            return _acquisitionManager.GetSystemInformation();
        }

        /// <inheritdoc />
        public async Task<Guid[]> GetSequenceQueue(string instrumentName = "")
        {
            return await _acquisitionManager.GetSequenceQueue(instrumentName).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public RunStateModelInfo GetRunStateInformation()
        {
            return _acquisitionManager.GetRunStateInformation();
        }

        /// <inheritdoc />
        public async Task<bool> RemoveSample(Guid sequenceId, Guid sampleId)
        {
            return await _acquisitionManager.RemoveSample(sequenceId, sampleId).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<bool> RemoveSamples(Guid sequenceId, Guid[] sampleIds)
        {
            return await _acquisitionManager.RemoveSamples(sequenceId, sampleIds).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<bool> RemoveSequence(Guid sequenceId)
        {
            return await _acquisitionManager.RemoveSequence(sequenceId).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<SampleInformationModel> GetSampleInformation(Guid sequenceId, Guid sampleId)
        {
            return await _acquisitionManager.GetSampleInformation(sequenceId, sampleId).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public AcquisitionSequenceInfo GetSequenceDetails(Guid sequenceId)
        {
            // Reads sequence info straight from the manager without touching the cache.
            return _acquisitionManager.GetSequenceInfo(sequenceId, string.Empty);
        }

        #endregion Suppliers

        /// <summary>
        /// Perform disposable object dispose work.
        /// </summary>
        /// <param name="disposing">Skip disposing for None-managed objects.</param>
        protected override void Dispose(bool disposing)
        {
            // Base disposal runs first, then the acquisition-monitor handlers are detached so no
            // further notifications reach this instance.
            base.Dispose(disposing);

            // unsubscribe events:
            UnSubscribeAcqEvents();
        }

        /// <summary>
        /// Removes the group information mapping of one experiment id.
        /// </summary>
        /// <param name="id">
        /// The id to be removed from the group name mapping.
        /// </param>
        public void RemoveOneGroupNameMapping(string id)
        {
            if (_idToGroupInfoDictionary.ContainsKey(id))
            {
                _idToGroupInfoDictionary.Remove(id);
            }
        }

        /// <summary>
        /// Get experiment id from the submitted experiment information by job id 
        /// </summary>
        /// <param name="jobId">
        /// The job id
        /// </param>
        /// <returns>
        /// The experiment id
        /// </returns>
        private Guid GetExperimentIdByJobId(string jobId)
        {
            // id is same with jobId
            var result = Guid.Empty;
            // Linear scan of the cache; entries without OtherSequenceData are skipped and the
            // first match wins.
            foreach (var pair in _submittedExperimentInfo)
            {
                var info = pair.Value;
                if (info?.OtherSequenceData == null)
                {
                    continue;
                }
                var acquireXJobId = info.OtherSequenceData.ExperimentJobId;
                if (acquireXJobId == jobId)
                {
                    result = info.Id;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Delivers one event through the subject on a pool thread and reports whether it went out
        /// in time. The token starts counting before the delay and is checked only after OnNext
        /// returns, so a subscriber that runs past the timeout is not interrupted but makes the
        /// call return false. Exceptions from subscribers are logged and also give false. Callers
        /// mostly block on Result; sequence start discards the task.
        /// </summary>
        private async Task<bool> RaiseEvent(
            Subject<AcqEventArgs> subject,
            AcqInjectionEventArgs acqEvent,
            ILogger logger,
            TimeSpan timeout,
            int delayMs)
        {
            return await Task.Run(() =>
            {
                var jobId = acqEvent.JobId;
                var name = acqEvent.EventName;
                var ret = false;
                var threadId = Thread.CurrentThread.ManagedThreadId;
                logger?.LogInformation($"[AcquisitionController.RaiseEvent] [{threadId}] [{DateTime.Now.ToString("hh:mm:ss.fff", CultureInfo.InvariantCulture)}] raise event name: {name} Job ID: {jobId}, Injection ID: {acqEvent.InjectionId}");

                using var cts = new CancellationTokenSource(timeout);
                try
                {
                    // With a delay of zero this returns at once; any delay counts against the
                    // timeout because the token was created first.
                    Thread.Sleep(delayMs);
                    subject.OnNext(acqEvent);
                    cts.Token.ThrowIfCancellationRequested();
                    ret = true;
                }
                catch (OperationCanceledException ex)
                {
                    logger?.LogError(ex, $"[AcquisitionController.RaiseEvent] [{threadId}] [{DateTime.Now.ToString("hh:mm:ss.fff", CultureInfo.InvariantCulture)}]  event: {name} Job ID: {jobId}, was canceled while running (TIMEOUT)");
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, $"[AcquisitionController.RaiseEvent] [{threadId}] [{DateTime.Now.ToString("hh:mm:ss.fff", CultureInfo.InvariantCulture)}]  Exception");
                }

                return ret;
            }).ConfigureAwait(false);
        }

        private void SubscribeAcqEvents()
        {
            // Each monitor notification maps to one handler below; UnSubscribeAcqEvents detaches
            // the same eight handlers.
            _acqMonitorProvider.RunEventNotify += AcqMonitorProviderOnRunEventNotify;
            _acqMonitorProvider.SequenceListChanged += AcqMonitorProviderOnSequenceListChanged;
            _acqMonitorProvider.SequenceChanged += AcqMonitorProviderOnSampleChanged;
            _acqMonitorProvider.RunStateChanged += AcqMonitorProviderOnRunStateChanged;
            _acqMonitorProvider.AcquisitionServiceStateChanged += AcqMonitorProviderOnAcquisitionServiceStateChanged;
            _acqMonitorProvider.SequenceResumed += AcqMonitorProviderOnSequenceResumed;
            _acqMonitorProvider.SequencePaused += AcqMonitorProviderOnSequencePaused;
            _acqMonitorProvider.DeviceStatusChanged += AcqMonitorProviderOnDeviceStatusChanged;
        }

        private void UnSubscribeAcqEvents()
        {
            _acqMonitorProvider.RunEventNotify -= AcqMonitorProviderOnRunEventNotify;
            _acqMonitorProvider.SequenceListChanged -= AcqMonitorProviderOnSequenceListChanged;
            _acqMonitorProvider.SequenceChanged -= AcqMonitorProviderOnSampleChanged;
            _acqMonitorProvider.RunStateChanged -= AcqMonitorProviderOnRunStateChanged;
            _acqMonitorProvider.AcquisitionServiceStateChanged -= AcqMonitorProviderOnAcquisitionServiceStateChanged;
            _acqMonitorProvider.SequenceResumed -= AcqMonitorProviderOnSequenceResumed;
            _acqMonitorProvider.SequencePaused -= AcqMonitorProviderOnSequencePaused;
            _acqMonitorProvider.DeviceStatusChanged -= AcqMonitorProviderOnDeviceStatusChanged;
        }

        /// <summary>
        /// Finds a cached experiment whose id is missing from the queue snapshot, removes it from
        /// the cache and returns its job id. At most one experiment is removed per call. If
        /// TryRemove fails the search goes on, and deletedExpId may keep that id while the result
        /// is false.
        /// </summary>
        private bool RemoveDeletedPendingExperimentFromList(IReadOnlyList<Guid> experimentIds, out Guid deletedExpId, out string jobId)
        {
            // copy keys from the concurrent dictionary
            var allExperiments = _submittedExperimentInfo.Keys.ToArray();
            jobId = string.Empty;
            deletedExpId = Guid.Empty;
            foreach (var expId in allExperiments)
            {
                // FirstOrDefault yields Guid.Empty when the id is absent, which marks the cached
                // experiment as no longer queued.
                var id = experimentIds.FirstOrDefault(queuedId => queuedId == expId);
                if (id != Guid.Empty)
                {
                    continue;
                }

                deletedExpId = expId;

                if (_submittedExperimentInfo.TryRemove(expId, out var expInfo))
                {
                    jobId = expInfo.OtherSequenceData.ExperimentJobId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fetches the current sequence info synchronously before handing it on, so OnSampleChanged
        /// compares against the service's present sample list.
        /// </summary>
        private void AcqMonitorProviderOnSampleChanged(object sender, SequenceChangedEventArgs sequenceChangedEventArgs)
        {
            var sequenceGuid = sequenceChangedEventArgs.SequenceGuid;
            var latestExperimentInfo = _acquisitionManager?.GetSequenceInfo(sequenceGuid, string.Empty);
            OnSampleChanged(sequenceGuid, latestExperimentInfo);
        }

        private void OnSampleChanged(Guid experimentId, AcquisitionSequenceInfo latestExperimentInfo)
        {
            // Raise change event for sequence data
            _sequenceDataMonitor?.RaiseEvent(new SampleChangedEventArgs { SequenceGuid = experimentId, AcqSequenceInfo = latestExperimentInfo });

            // This event handler is intended to handle the deletion of samples in a sequence
            // After this handler runs, the new sequence info model is then copied into the 
            // "_submittedExperimentInfo" queue
            // To handle deletions correctly, we compare samples in the _submittedExperimentInfo
            // against the samples in latestExperimentInfo. Any samples unique to the queue Experiment info will be 
            // assumed deleted.  We raise a event for each, except for the "Hidden Sample", we do not want to tell the UI about this hidden ampoule
            var sampleDeleted = false;
            // Samples present in the cached entry but missing from the latest list are collected;
            // the cache still holds the old state here because it is overwritten only at the end.
            var allDeletedSamples = new List<IAcquisitionSampleStatusInfo>();
            // Sequences that are not cached only get the sequence-data event above; no deletion
            // events follow and no cache entry is created.
            if (_submittedExperimentInfo.TryGetValue(experimentId, out var queueExperimentInfo))
            {
                // Detect deleted samples and raise event
                if (latestExperimentInfo?.AcquisitionSamples != null && latestExperimentInfo.AcquisitionSamples.Count > 0)
                {
                    var samples = latestExperimentInfo.AcquisitionSamples;

                    foreach (var preSample in queueExperimentInfo.AcquisitionSamples)
                    {
                        var sample = samples.FirstOrDefault(s => s.Id == preSample.Id);
                        if (sample == null)
                        {
                            // sampleDeleted ends up true only when a sample vanished and the
                            // sequence neither ended normally nor had a skip-to delete; for
                            // example, IsNormalEnded set by ExperimentEnded makes the hidden
                            // sample's removal raise no SequenceDeleted.
                            allDeletedSamples.Add(preSample);
                            // if acquireX submits experiment, we just rasie experiment DEleted events
                            sampleDeleted = !queueExperimentInfo.IsNormalEnded && !queueExperimentInfo.IsDeletedSkipTo;
                        }
                    }

                    // reset IsDeletedSkipTo sample. Already send out the message
                    queueExperimentInfo.IsDeletedSkipTo = false;
                }

                // For sequences flagged as submissions, one SequenceDeleted event stands for any
                // number of vanished samples.
                if (queueExperimentInfo.OtherSequenceData.IsAcquireXSubmission && sampleDeleted)
                {
                    // deleting individual injections using skipTo is not supported with ADS
                    if (!RaiseEvent(_subject,
                            new AcqInjectionEventArgs(experimentId, Guid.Empty, experimentId.ToString(), "SequenceDeleted", null),
                            _logger,
                            RaiseEventTimeout, RaiseEventDelayMs).Result)
                    {
                        _logger?.LogError($"[AcquisitionController.OnSampleChanged] [{Thread.CurrentThread.ManagedThreadId}] sample Changed Event Failed - JobID: {queueExperimentInfo.Id}");
                    }
                }

                // Other sequences get one SampleDeleted per vanished sample, carrying its
                // injection id, regardless of the skip-to and normal-end flags.
                if (!queueExperimentInfo.OtherSequenceData.IsAcquireXSubmission)
                {
                    foreach (var sample in allDeletedSamples)
                    {
                        if (!RaiseEvent(_subject,
                                new AcqInjectionEventArgs(experimentId, sample.InjectionId, experimentId.ToString(), "SampleDeleted", null),
                                _logger,
                                RaiseEventTimeout, RaiseEventDelayMs).Result)
                        {
                            _logger?.LogError($"[AcquisitionController.OnSampleChanged] [{Thread.CurrentThread.ManagedThreadId}] sample deleted Event Failed - JobID: {queueExperimentInfo.Id}");
                        }
                    }
                }

                // update the submitted experiment info
                if (latestExperimentInfo != null)
                {
                    // The fresh info replaces the cached entry as a whole, so the flags on the old
                    // object no longer apply after this point.
                    _submittedExperimentInfo[experimentId] = latestExperimentInfo;
                }
            }
        }

        private void AcqMonitorProviderOnSequenceListChanged(object sender, SequenceListChangedEventArgs sequenceListChangedEventArgs)
        {
            // Clear the ValidateGhSetOnInstrument vars as well just in case for some unknown reason
            // the AcquireX App hasn't disconnected from the queue.
            _cardLocMethodValidationHelper.DeviceSubmitSeqMethodValidationInfo.Reset();

            // We need to do this because we cannot trust the information of the sequences actually
            // are in the Queue when we receive this event. The purpose of this test is to fetch
            // the sequence Ids actually waiting in the queue.
            _submittedExperimentIds = _acquisitionManager?.GetSequenceQueue().Result;

            // A null snapshot counts as an empty queue.
            var numberOfSequence = _submittedExperimentIds?.Length ?? 0;

            var experimentInfoList = new List<(Guid, AcquisitionSequenceInfo)>();
            int pos;
            for (pos = 0; pos < numberOfSequence; pos++)
            {
                var sequenceId = _submittedExperimentIds[pos];
                var latestExperimentInfo = _acquisitionManager?.GetSequenceInfo(sequenceId, string.Empty);
                // Every queued id goes into the list sent to sequence-data subscribers, including
                // the ids skipped below.
                experimentInfoList.Add(new ValueTuple<Guid, AcquisitionSequenceInfo>(sequenceId, latestExperimentInfo));
                // Skip null items and already existing experiment
                if (sequenceId == Guid.Empty || _submittedExperimentInfo.TryGetValue(sequenceId, out _))
                {
                    continue;
                }

                // Skip sequences that are not ADS ones
                if (latestExperimentInfo?.OtherSequenceData == null || !latestExperimentInfo.OtherSequenceData.IsUsedWorkflow)
                {
                    continue;
                }

                // Only new sequences with IsUsedWorkflow set join the cache; sequences already
                // cached keep their existing entry.
                _submittedExperimentInfo[sequenceId] = latestExperimentInfo;
            }

            OnExperimentListChanged(experimentInfoList);
        }

        /// <summary>
        /// Publishes the snapshot, marks the system busy when any sequence is queued and idle when
        /// none is, and raises SequenceDeleted for one cached experiment that has left the queue.
        /// With an empty queue no cached experiment is removed here.
        /// </summary>
        private void OnExperimentListChanged(IList<(Guid, AcquisitionSequenceInfo)> experimentInfoList)
        {
            var deletedPendingExperimentOccurred = false;
            var jobId = string.Empty;
            var deletedExpId = Guid.Empty;

            // Raise event for sequence data
            _sequenceDataMonitor?.RaiseEvent(new SequenceListChangedEventArgs { SequenceIds = _submittedExperimentIds, sequenceInfoList = experimentInfoList });

            if ((_submittedExperimentIds == null) || (_submittedExperimentIds.Length == 0))
            {
                _systemMonitor?.RaiseEvent(new AcquisitionStateChangedEventArgs { Status = new Common.Models.Global.StatusStruct { IsBusy = false } });
            }
            else
            {
                _systemMonitor?.RaiseEvent(new AcquisitionStateChangedEventArgs { Status = new Common.Models.Global.StatusStruct { IsBusy = true } });
                deletedPendingExperimentOccurred = RemoveDeletedPendingExperimentFromList(_submittedExperimentIds, out deletedExpId, out jobId);
            }

            if (deletedPendingExperimentOccurred)
            {
                if (!RaiseEvent(_subject,
                        new AcqInjectionEventArgs(deletedExpId, Guid.Empty, deletedExpId.ToString(), "SequenceDeleted", null),
                        _logger,
                        RaiseEventTimeout, RaiseEventDelayMs).Result)
                {
                    _logger?.LogError($"[AcquisitionController.OnSequenceListChangedAsync] [{Thread.CurrentThread.ManagedThreadId}] Sequence List Changed Event Failed - JobID: {jobId}");
                }
            }
        }

        /// <summary>
        /// Handles one run event in two passes: the first switch updates run state and raises the
        /// matching AcqEventArgs, and the second decides whether the instrument message is
        /// forwarded to the run monitor. Events absent from the first switch, such as AcquireStart,
        /// only take the forwarding path.
        /// </summary>
        private void AcqMonitorProviderOnRunEventNotify(object sender, RunEventUpdateEventArgs runEventUpdateEventArgs)
        {
            var runEvent = runEventUpdateEventArgs.AcqRunEvent;
            var experimentId = runEventUpdateEventArgs.SequenceId;
            var sampleId = runEventUpdateEventArgs.SampleId;

            switch (runEvent)
            {
                case AcquisitionRunEvent.SequenceStart:
                    ExperimentAcqRunEventNotifySequenceStart(experimentId);
                    // Clears the prepare-for-run validation data at each sequence start, after the
                    // start has been handled.
                    _cardLocMethodValidationHelper.DevicePrepareForRunMethodValidationInfo.Reset();
                    break;
                case AcquisitionRunEvent.SampleComplete:
                    // Cleared before the completion handling, so a card request from here on finds
                    // no active sample and gets no location.
                    ActiveSampleId = Guid.Empty;
                    if (_userErrorGenerating)
                    {
                        RunEventNotifyErrors(experimentId, sampleId, runEvent); // raises injection error if required
                        // Spaces the error event and the completion event one second apart, on the
                        // handler's own thread.
                        Task.Delay(1000).GetAwaiter().GetResult();
                    }
                    RunEventNotifySampleComplete(experimentId, sampleId);
                    break;
                case AcquisitionRunEvent.SequenceComplete:
                    _cardLocMethodValidationHelper.DevicePrepareForRunMethodValidationInfo.Reset();
                    RunEventNotifySequenceComplete(experimentId);
                    break;
                case AcquisitionRunEvent.SampleStart:
                    // CurrentCardRequestHandler uses this id to find the active entry in the
                    // sample list.
                    ActiveSampleId = sampleId;
                    break;
                case AcquisitionRunEvent.ComponentError:
                case AcquisitionRunEvent.AutoError:
                case AcquisitionRunEvent.UserError:
                case AcquisitionRunEvent.UnexpectedError:
                case AcquisitionRunEvent.SampleLocationError:
                case AcquisitionRunEvent.MethodLocationError:
                case AcquisitionRunEvent.MethodBlockSelectionError:
                case AcquisitionRunEvent.MethodParameterFileNameNotFoundError:
                case AcquisitionRunEvent.ContactClosureError:
                case AcquisitionRunEvent.ConcurrentInjectionsError:
                case AcquisitionRunEvent.CombinedMethodError:
                    // Every listed error kind is handled the same way; the kind only changes the
                    // error text sent with SampleError.
                    RunEventNotifyErrors(experimentId, sampleId, runEvent);
                    break;
            }

            var msg = runEventUpdateEventArgs.AcqInstrumentMessage;
            var instrumentMessageString = msg?.Message ?? string.Empty;
            _logger?.LogInformation($"[instrumentMessageString] {instrumentMessageString}");

            switch (runEvent)
            {
                case AcquisitionRunEvent.SequenceStart:
                case AcquisitionRunEvent.SequenceComplete:
                case AcquisitionRunEvent.SampleStart:
                case AcquisitionRunEvent.SampleComplete:
                    // Boundary events clear the remembered message, so the next AcquireStart is
                    // forwarded even if its text repeats the previous sample's.
                    _lastInstrumentSentMessage = string.Empty;
                    break;
                case AcquisitionRunEvent.AcquireStart:
                    // An empty AcquireStart message, or one equal to the last forwarded, ends the
                    // handler here and nothing reaches the run monitor. Example: two AcquireStart
                    // events with identical text within one sample forward only the first.
                    if (string.IsNullOrWhiteSpace(instrumentMessageString) || 
                        string.CompareOrdinal(_lastInstrumentSentMessage, instrumentMessageString) == 0)
                    {
                        return;
                    }
                    _lastInstrumentSentMessage = instrumentMessageString;
                    break;
            }

            var experimentIdStr = experimentId.ToString();
            // Experiments that have a group mapping get their message rewritten by
            // FormADSInstrumentMessage to lead with the group name.
            if (_idToGroupInfoDictionary.ContainsKey(experimentIdStr))
            {
                // modify the message
                instrumentMessageString = FormADSInstrumentMessage(instrumentMessageString, _idToGroupInfoDictionary[experimentIdStr]);
            }

            // DeviceMessage is built only when the service sent a message, and it carries the
            // rewritten text rather than the original.
            var experimentInstrumentMessageFmtEventArgs = new ExperimentAcqRunEventNotifyEventArgs(string.Empty, runEvent)
            {
                IsError = runEventUpdateEventArgs.IsError,
                SampleId = sampleId,
                SequenceId = experimentId,
                InstrumentMessageString = instrumentMessageString,
                AcqRunEvent = runEvent,
                DeviceMessage = msg == null ? null :
                    new DeviceMessage(msg.IsInstrumentError, msg.ErrorCode, instrumentMessageString, msg.Flags, msg.SequenceNumber, msg.MessageTime),
            };
            // A null list of failed device names is passed on as null.
            experimentInstrumentMessageFmtEventArgs.SetFailedDeviceNames(runEventUpdateEventArgs.FailedDeviceNames?.ToList());

            _experimentRunMonitor?.RaiseEvent(experimentInstrumentMessageFmtEventArgs);

            _logger?.LogInformation("[end of AcqMonitorProviderOnRunEventNotify]");
        }

        /// <summary>
        /// Rewrites a CRLF-separated message to lead with the group name. For names containing
        /// Group (case-sensitive), the first line becomes the name plus ' injection name ' plus the
        /// name of the injection a leading 'Sequence Row #n' line points to. Example: group 'Group
        /// A' and message 'Sequence Row #3\r\nReady' give 'Group A injection name ' plus injection
        /// 3's name, then '\r\nReady\r\n'. A leading Sequence Row line is always dropped, and every
        /// kept line ends with CRLF.
        /// </summary>
        private string FormADSInstrumentMessage(string message, (string, IExperiment) groupInfo)
        {
            // first need to split the input message
            var inputStrings = message.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if(inputStrings.Length == 0)
            {
                return message;
            }

            var stringBuilder = new StringBuilder();

            if (groupInfo.Item1.Contains("Group"))
            {
                stringBuilder.Append(groupInfo.Item1);
                stringBuilder.Append(" injection name ");

                // only append the injection name if the "Sequence Row" is the first line of the message
                if (inputStrings[0].Contains("Sequence Row"))
                {
                    var elements = inputStrings[0].Split('#');
                    // A name is added only when the line splits into exactly two parts on '#' and
                    // the second parses as a positive number within the injection count; otherwise
                    // the prefix ends with ' injection name ' and no name.
                    if (elements.Length == 2 &&
                        int.TryParse(elements[1], out var rowNumber) && rowNumber > 0)
                    {
                        // if contains "Sequence Row" line
                        if (groupInfo.Item2 != null)
                        {
                            // validate 
                            if (rowNumber <= groupInfo.Item2.Injections.Count)
                            {
                                // Row numbers are 1-based, so row 1 maps to index 0.
                                var injection = groupInfo.Item2.Injections[rowNumber - 1];
                                stringBuilder.Append(injection.InjectionName);
                            }
                        }
                    }
                }

                // append a new line
                stringBuilder.Append("\r\n");
            }
            else
            {
                stringBuilder.Append(groupInfo.Item1+"\r\n");
            }

            // not empty spits for sure
            // append the first line if the "Sequence Row" is not the first line
            if (!inputStrings[0].Contains("Sequence Row"))
            {
                stringBuilder.Append(inputStrings[0] + "\r\n");
            }

            // append other lines
            for (var i = 1; i < inputStrings.Length; ++i)
            {
                stringBuilder.Append(inputStrings[i] + "\r\n");
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Marks an experiment as running only if it is cached or UpdateSubmittedExperimentInfo
        /// accepts it; otherwise the running id is cleared and no event is raised.
        /// </summary>
        private void ExperimentAcqRunEventNotifySequenceStart(Guid experimentId)
        {
            var isEventDelivered = UpdateSubmittedExperimentInfo(experimentId, out var jobId);
            if (isEventDelivered)
            {
                _runningExperimentId = experimentId; // running experiment.
                // Arms the start handshake: the first-start state plus a zeroed counter mean the
                // next two StartExperimentRun calls start the run.
                Interlocked.Exchange(ref _isExperimentFirstStart, ExperimentIsFirstStarting);
                Interlocked.Exchange(ref _readyToStartRun, NotReadyToStart);
                // The SequenceStart delivery is not waited on, so this handler returns before
                // subscribers finish.
                _ = RaiseEvent(_subject,
                    new AcqInjectionEventArgs(experimentId, Guid.Empty, experimentId.ToString(), "SequenceStart", null),
                    _logger,
                    RaiseEventTimeout, RaiseEventDelayMs);
            }
            else
            {
                _runningExperimentId = Guid.Empty;
            }
        }

        /// <summary>
        /// Raises RunInstrumentMethodComplete for start-up or shut-down method entries and
        /// SampleComplete otherwise, then always sends InjectionAcquireEnd to the run monitor; for
        /// a sequence that is not tracked the end event carries an empty job id and injection id.
        /// </summary>
        private void RunEventNotifySampleComplete(Guid experimentId, Guid sampleId)
        {
            ExperimentInjectionEventArgsBase experimentInjectionEventArgs;
            // jobId here is the cached info's Id as text, not OtherSequenceData.ExperimentJobId.
            var isEventDelivered = UpdateSubmittedExperimentInfo(experimentId, out var jobId);
            if (isEventDelivered)
            {
                RefreshExperimentInfo(experimentId); // get the latest sample info

                // Get reinject status
                _submittedExperimentInfo.TryGetValue(experimentId, out var expInfo);
                // The injection id comes from the refreshed list; a sample no longer listed yields
                // Guid.Empty.
                var sample = expInfo?.AcquisitionSamples.FirstOrDefault(s => s.Id == sampleId);
                var injectionId = sample?.InjectionId ?? Guid.Empty;

                experimentInjectionEventArgs = new InjectionAcquireEndEventArgs(jobId, injectionId);

                // determine if run instrument method complete or sample complete
                var eventName = sample != null && (sample.IsStartUpMethod || sample.IsShutDownMethod) ?
                    "RunInstrumentMethodComplete" : "SampleComplete";

                if (!RaiseEvent(_subject,
                        new AcqInjectionEventArgs(experimentId, injectionId, experimentId.ToString(), eventName, null),
                        _logger,
                        RaiseEventTimeout, RaiseEventDelayMs).Result)
                {
                    _logger?.LogError($"[AcquisitionController.AcqMonitorProviderOnRunEventNotify] [{Thread.CurrentThread.ManagedThreadId}] Sample/RunInstrumentMethod Complete Event Failed - JobID: {jobId}");
                }
            }
            else
            {
                experimentInjectionEventArgs = new InjectionAcquireEndEventArgs(jobId, Guid.Empty);
            }

            _experimentRunMonitor?.RaiseEvent(experimentInjectionEventArgs);
        }

        /// <summary>
        /// Drops the finished experiment from the cache, raises SequenceComplete only if this call
        /// removed it, and always clears the running id, even for sequences that were never cached.
        /// </summary>
        private void RunEventNotifySequenceComplete(Guid experimentId)
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            if (_submittedExperimentInfo.ContainsKey(experimentId))
            {
                // TryRemove can still fail after ContainsKey if the entry was removed in between;
                // then only a warning is logged.
                if (!_submittedExperimentInfo.TryRemove(experimentId, out var experimentInfo))
                {
                    _logger?.LogWarning($"[AcquisitionController.AcqMonitorProviderOnRunEventNotify] [{threadId}] Unable to remove this sequence id: {experimentId} from the AcquireX experiment list", string.Empty);
                }
                else
                {
                    if (!RaiseEvent(_subject,
                            new AcqInjectionEventArgs(experimentId,
                                                      Guid.Empty,
                                                      experimentId.ToString(),
                                                      "SequenceComplete",
                                                      null),
                            _logger,
                            RaiseEventTimeout, RaiseEventDelayMs).Result)
                    {
                        _logger?.LogError($"[AcquisitionController.AcqMonitorProviderOnRunEventNotify] [{Thread.CurrentThread.ManagedThreadId}] Sequence Complete Event Failed - JobID: {experimentId}");
                    }
                }
            }

            _runningExperimentId = Guid.Empty; // clean (not running)
        }

        /// <summary>
        /// For an error on a tracked sequence, stops the run as needed and raises SampleError with
        /// the run event's enum description as text; sequences that are not tracked get nothing.
        /// </summary>
        private void RunEventNotifyErrors(Guid experimentId, Guid sampleId, AcquisitionRunEvent runEvent)
        {
            var isEventDelivered = UpdateSubmittedExperimentInfo(experimentId, out var jobId);
            if (isEventDelivered)
            {
                _logger?.LogInformation("[RunEventNotifyErrors] [into update experiment]");

                var reinjectId = Guid.Empty;

                RefreshExperimentInfo(experimentId); // get the latest sample info
                if (_submittedExperimentInfo.TryGetValue(experimentId, out var expInfo))
                {
                    var samples = expInfo.AcquisitionSamples;
                    if (samples != null && samples.Count > 0)
                    {
                        var sample = samples.FirstOrDefault(s => s.Id == sampleId);
                        if (sample != null)
                        {
                            // Stays Guid.Empty when the sample is missing from the refreshed list,
                            // and SampleError is then sent with an empty injection id.
                            reinjectId = sample.InjectionId;

                            // abort the method if error occurs in the middle of acquisition to skip the method exit process.
                            // PLEASE DONT CALL ABORT DUE TO IT almost stops all the injections immediately.
                            // if the error occurs before the acquisition (e.g. Sample Loc Error), 
                            // we're calling stop instead of pause to skip the rest methods and post methods
                            // if you call Pause instead of Stop, the current injection methods are finished
                            // then the next injection will be evalauted because the msg is still delivered to the list
                            //and be evalauted. then finally all the injections "failed" with not error event.
                            if (sample.Status == SampleRunStatus.Running)
                            {
                                _logger?.LogInformation($"[AcquisitionController.AcqMonitorProviderOnRunEventNotify] [{Thread.CurrentThread.ManagedThreadId}] Stop the running injection");
                                // StopRun is started without waiting for its result.
                                _acquisitionManager.StopRun();
                            }
                            else
                            {
                                // A paused queue is left paused; only a queue that is not paused
                                // is stopped when the failed sample is not itself running.
                                if (!IsPaused())
                                {
                                    _logger?.LogInformation($"[AcquisitionController.AcqMonitorProviderOnRunEventNotify] [{Thread.CurrentThread.ManagedThreadId}] Stop the run");
                                    _acquisitionManager.StopRun();
                                }
                            }
                        }
                    }
                }

                _logger?.LogWarning($"[AcquisitionController.AcqMonitorProviderOnRunEventNotify] [{Thread.CurrentThread.ManagedThreadId}] Received Acquisition Error Event : {runEvent}");

                if (!RaiseEvent(_subject, 
                        new AcqInjectionEventArgs(experimentId, reinjectId, experimentId.ToString(), "SampleError", null)
                            {ErrorMessage = runEvent.GetEnumDescription(_logger)},
                        _logger,
                        RaiseEventTimeout, RaiseEventDelayMs).Result)
                {
                    _logger?.LogError($"[AcquisitionController.AcqMonitorProviderOnRunEventNotify] [{Thread.CurrentThread.ManagedThreadId}] Raise Sample Error Event Failed - JobID: {jobId}");
                }
            }
        }

        /// <summary>
        /// Pause and resume notifications are attributed to the running experiment. When none is
        /// tracked, the AcqEventArgs event is skipped, but the run monitor still gets the pause
        /// change with an empty job id.
        /// </summary>
        private void AcqMonitorProviderOnSequencePaused(object sender, SequencePauseEventArgs sequencePauseEventArgs)
        {
            var isEventDelivered = UpdateSubmittedExperimentInfo(_runningExperimentId, out var jobId);
            if (isEventDelivered)
            {
                if (!RaiseEvent(_subject,
                        new AcqInjectionEventArgs(_runningExperimentId, Guid.Empty, _runningExperimentId.ToString(), "SequencePaused", null),
                        _logger,
                        RaiseEventTimeout, RaiseEventDelayMs).Result)
                {
                    _logger?.LogError($"[AcquisitionController.AcqMonitorProviderOnSequencePaused] [{Thread.CurrentThread.ManagedThreadId}] Failed raising paused event - JobID: {jobId} ");
                }
            }
            _experimentRunMonitor?.RaiseEvent(new ExperimentAcqPauseResumeChangedEventArgs(jobId, AcquisitionPauseResume.Pause));
        }
        /// <summary>
        /// Same flow as the pause handler, with SequenceResumed and a Resume change.
        /// </summary>
        private void AcqMonitorProviderOnSequenceResumed(object sender, SequenceResumeEventArgs sequenceResumeEventArgs)
        {
            var isEventDelivered = UpdateSubmittedExperimentInfo(_runningExperimentId, out var jobId);
            if (isEventDelivered)
            {
                if (!RaiseEvent(_subject,
                        new AcqInjectionEventArgs(_runningExperimentId, Guid.Empty, _runningExperimentId.ToString(), "SequenceResumed", null),
                        _logger,
                        RaiseEventTimeout, RaiseEventDelayMs).Result)
                {
                    _logger?.LogError($"[AcquisitionController.AcqMonitorProviderOnSequenceResumed] [{Thread.CurrentThread.ManagedThreadId}] Failed raising resumed event - JobID: {jobId} ");
                }
            }
            _experimentRunMonitor?.RaiseEvent(new ExperimentAcqPauseResumeChangedEventArgs(jobId, AcquisitionPauseResume.Resume));
        }

        /// <summary>
        /// Forwards run-state changes. UpdatedPreloadStarted requests the nominal flow gradient,
        /// Acquiring sends InjectionAcquireStart for any sequence, and for tracked sequences
        /// Preparing counts toward starting the run while Aborted, Finishing and Acquiring raise
        /// SampleAbort, RunInstrumentMethodStart and SampleAcquire. Completed passes the tracked
        /// check but raises nothing in the switch. Every change ends with one
        /// ExperimentAcqRunStateChangedEventArgs to the run monitor.
        /// </summary>
        private void AcqMonitorProviderOnRunStateChanged(object sender, RunStateChangedEventArgs runStateChangedEventArgs)
        {
            // get the latest sample info
            AcquisitionSequenceInfo sequenceInfo = null;

            var sequenceId = runStateChangedEventArgs.SequenceId;
            var runState = runStateChangedEventArgs.AcqRunState;

            var isEventDelivered = UpdateSubmittedExperimentInfo(sequenceId, out var jobId);

            // added for injection-level loading progress
            if (runState == AcqusitionRunState.UpdatedPreloadStarted)
            {
                // The timeout passed here is ViExtEventRequestTimeout, 5 unless changed.
                _detectorDataInfo?.RaiseNominalFlowGradientRequest(ViExtEventRequestTimeout);
            }

            if (runState == AcqusitionRunState.Acquiring)
            {
                Guid injectionId;
                if (_submittedExperimentInfo.TryGetValue(sequenceId, out var experimentInfo))
                {
                    // Resolved from the cache before any refresh, so a sample the cache does not
                    // yet hold maps to Guid.Empty in this start event.
                    injectionId = experimentInfo.AcquisitionSamples?.FirstOrDefault(s => s.Id == runStateChangedEventArgs.SampleId)?.InjectionId ?? Guid.Empty;
                }
                else
                {
                    injectionId = Guid.Empty;
                }

                RaiseInjectionAcquireStartEvent(runStateChangedEventArgs, jobId, injectionId, runState);
            }

            if (isEventDelivered && ( 
                runState == AcqusitionRunState.Completed ||
                runState == AcqusitionRunState.Aborted ||
                runState == AcqusitionRunState.Preparing ||
                runState == AcqusitionRunState.Finishing ||
                runState == AcqusitionRunState.Acquiring))
            {
                if (runStateChangedEventArgs.AcqRunState == AcqusitionRunState.Acquiring)
                {
                    // Acquiring refreshes the cache so the injection lookup below and the final
                    // event see current samples; the refreshed info is reused at the end.
                    sequenceInfo = RefreshExperimentInfo(sequenceId);
                }

                Guid injectionId;
                if (_submittedExperimentInfo.TryGetValue(sequenceId, out var experimentInfo))
                {
                    injectionId = experimentInfo.AcquisitionSamples?.FirstOrDefault(s => s.Id == runStateChangedEventArgs.SampleId)?.InjectionId ?? Guid.Empty;
                }
                else
                {
                    injectionId = Guid.Empty;
                }

                switch (runStateChangedEventArgs.AcqRunState)
                {
                    case AcqusitionRunState.Preparing:
                        // Preparing is one of the two triggers StartExperimentRun counts after a
                        // SequenceStart.
                        StartExperimentRun();
                        break;
                    case AcqusitionRunState.Aborted:
                        if (!RaiseEvent(_subject,
                                new AcqInjectionEventArgs(sequenceId, injectionId, sequenceId.ToString(), "SampleAbort", null),
                                _logger,
                                RaiseEventTimeout, RaiseEventDelayMs).Result)
                        {
                            _logger?.LogError($"[AcquisitionController.AcqMonitorProviderOnRunStateChanged] [{Thread.CurrentThread.ManagedThreadId}] Failed on raising abort event - JobID: {jobId} ");
                        }

                        break;
                    case AcqusitionRunState.Finishing:
                        if (!RaiseEvent(_subject,
                                new AcqInjectionEventArgs(sequenceId, injectionId, sequenceId.ToString(), "RunInstrumentMethodStart", null),
                                _logger,
                                RaiseEventTimeout, RaiseEventDelayMs).Result)
                        {
                            _logger?.LogError($"[AcquisitionController.AcqMonitorProviderOnRunStateChanged] [{Thread.CurrentThread.ManagedThreadId}] Failed on raising sample acquire event - JobID: {jobId} ");
                        }
                        break;
                    case AcqusitionRunState.Acquiring:
                        if (!RaiseEvent(_subject,
                                new AcqInjectionEventArgs(sequenceId, injectionId, sequenceId.ToString(), "SampleAcquire", null),
                                _logger,
                                RaiseEventTimeout, RaiseEventDelayMs).Result)
                        {
                            _logger?.LogError($"[AcquisitionController.AcqMonitorProviderOnRunStateChanged] [{Thread.CurrentThread.ManagedThreadId}] Failed on raising sample acquire event - JobID: {jobId} ");
                        }
                        break;
                }
            }

            // Without a refresh, sequence info is fetched directly for the final event, for
            // tracked and untracked sequences alike.
            if (sequenceInfo == null)
            {
                sequenceInfo = _acquisitionManager.GetSequenceInfo(sequenceId, string.Empty);
            }

            _experimentRunMonitor?.RaiseEvent(new ExperimentAcqRunStateChangedEventArgs(jobId, runState)
            {
                SequenceId = sequenceId,
                SampleId = runStateChangedEventArgs.SampleId,
                AcqRunStateAlias = _acquisitionManager.GetRunStateString(sequenceInfo, runStateChangedEventArgs.AcqRunState, runStateChangedEventArgs.AcqRunStateAlias, runStateChangedEventArgs.SampleId),
                SequenceInfo = sequenceInfo,
                IsPaused = _acquisitionManager.IsPaused(),
            });
        }

        /// <summary>
        /// Packs the run-state change into InjectionAcquireStartEventArgs for the run monitor; the
        /// injection id is Guid.Empty when the sample was not found in the cache.
        /// </summary>
        private void RaiseInjectionAcquireStartEvent(RunStateChangedEventArgs runStateChangedEventArgs, string jobId, Guid injectionId, AcqusitionRunState acqRunState)
        {
            ExperimentInjectionEventArgsBase experimentInjectionEventArgs =
                new InjectionAcquireStartEventArgs(jobId, injectionId)
                {
                    AcqRunState = acqRunState,
                    AcqRunStateAlias = runStateChangedEventArgs.AcqRunStateAlias,
                    SampleId = runStateChangedEventArgs.SampleId,
                    SequenceId = runStateChangedEventArgs.SequenceId
                };

            _experimentRunMonitor?.RaiseEvent(experimentInjectionEventArgs);
        }

        /// <summary>
        /// Reloads one sequence from the service and, only when the experiment is already cached,
        /// replaces the cached entry while carrying over its locally set flags. It never adds a new
        /// entry. The fresh info is returned even when it was not stored, and null comes back when
        /// the service returns none.
        /// </summary>
        private AcquisitionSequenceInfo RefreshExperimentInfo(Guid experimentId)
        {
            var latestExperimentInfo = _acquisitionManager?.GetSequenceInfo(experimentId, string.Empty);

            // get the previous experiment info since for the hidden injection purpose;
            _submittedExperimentInfo.TryGetValue(experimentId, out var prevExperimentInfo);
            if (latestExperimentInfo != null && prevExperimentInfo != null)
            {
                // ExperimentEnded and DeleteInjectionsSkipTo set these flags on the cached object;
                // copying them keeps them across the swap to the fresh object.
                latestExperimentInfo.IsNormalEnded = prevExperimentInfo.IsNormalEnded;
                latestExperimentInfo.IsDeletedSkipTo = prevExperimentInfo.IsDeletedSkipTo;
                _submittedExperimentInfo[experimentId] = latestExperimentInfo;
            }
            else
            {
                _logger?.LogWarning($"[AcquisitionController.RefreshExperimentInfo] [{Thread.CurrentThread.ManagedThreadId}] the acquisition experiment info object is NULL");
            }

            return latestExperimentInfo;
        }

        /// <summary>
        /// Decides whether a sequence is tracked: true if cached, or if the service reports it with
        /// IsUsedWorkflow set, in which case it is cached now. jobId becomes the info Id as text.
        /// An empty id, or a sequence without that flag, returns false with an empty jobId.
        /// </summary>
        private bool UpdateSubmittedExperimentInfo(Guid experimentId, out string jobId)
        {
            jobId = string.Empty;
            if (experimentId == Guid.Empty)
            {
                return false;
            }

            if (_submittedExperimentInfo.TryGetValue(experimentId, out var expInfo))
            {
                jobId = expInfo.Id.ToString();
                return true;
            }

            // Samples submitted by xCall shouldn't be updated here 
            // (e.g. Cancel operation is triggered while it updates this dictionary)
            var curExperiment = _acquisitionManager?.GetSequenceInfo(experimentId, string.Empty);
            if (curExperiment?.OtherSequenceData != null && curExperiment.OtherSequenceData.IsUsedWorkflow)
            {
                jobId = curExperiment.Id.ToString();
                _submittedExperimentInfo[experimentId] = curExperiment;
                return true;
            }

            return false;
        }

        private void AcqMonitorProviderOnAcquisitionServiceStateChanged(object sender, AcquisitionServiceStateChangedEventArgs e)
        {
            // Every service state change goes to the system monitor; only Shutdown triggers
            // cleanup below.
            _systemMonitor.RaiseEvent(e);
            switch (e.State)
            {
                case Common.Models.DeviceSystem.Constants.AcquisitionServiceState.Shutdown:
                    try
                    {
                        // Remove all the pending experiments. We should do this to let people resubmit to AcquireX
                        _logger?.LogInformation("***AcqMonitorProviderOnAcquisitionServiceStateChanged: Acquisition service is shutting down, Clean up the experiment queue***");
                        // Disconnects first, then asks the DeleteExperiment handler to delete each
                        // cached experiment by its job id, and clears the cache whether or not
                        // those deletes succeed.
                        _acquisitionManager?.DisconnectFromAcquisitionService();
                        if (_submittedExperimentInfo?.Count > 0)
                        {
                            foreach (var expInfo in _submittedExperimentInfo.Values)
                            {
                                // With no DeleteExperiment subscriber every entry is skipped, yet
                                // the cache is still cleared below.
                                if (expInfo == null || DeleteExperiment == null)
                                {
                                    continue;
                                }

                                var jobId = expInfo.OtherSequenceData.ExperimentJobId;
                                if (!DeleteExperiment.Invoke(jobId))
                                {
                                    _logger?.LogError($"AcqMonitorProviderOnAcquisitionServiceStateChanged: Got error when deleting experiment job id {jobId}");
                                }
                                else
                                {
                                    _logger?.LogInformation($"AcqMonitorProviderOnAcquisitionServiceStateChanged: Deleted experiment job id {jobId}");
                                }
                            }

                            _submittedExperimentInfo.Clear();
                        }
                        else
                        {
                            _logger?.LogInformation($"AcqMonitorProviderOnAcquisitionServiceStateChanged: The experiment queue has already been cleanup");
                        }

                        _logger?.LogInformation("***AcqMonitorProviderOnAcquisitionServiceStateChanged: Done***");
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex.Message);
                    }

                    // Placed outside the try, so watching for the service to start again is set up
                    // even when cleanup threw.
                    _acquisitionManager?.MonitorAcquisitionServiceStartEvent();
                    break;
            }
        }

        /// <summary>
        /// Starts the run once per sequence after two triggers. SequenceStart sets the first-start
        /// state and zeroes the counter; each Resume or Preparing call then increments it. Example:
        /// Preparing raises it to 1 and nothing happens; Resume raises it to 2, the state moves to
        /// running and StartRun is called. Later calls see the running state and, by short-circuit,
        /// do not increment. Calls before any SequenceStart do nothing.
        /// </summary>
        private void StartExperimentRun()
        {
            // started by Experiment/Acquisition event (at least the 2nd invocation)
            if (_isExperimentFirstStart == ExperimentIsFirstStarting &&
                Interlocked.Increment(ref _readyToStartRun) == ReadyToStart)
            {
                Interlocked.Exchange(ref _isExperimentFirstStart, ExperimentIsRunning);
                // The StartRun task is not waited on, so this returns before the manager answers.
                _acquisitionManager.StartRun();
            }
        }

        /// <summary>
        /// Passes the new device status to the manager first, then forwards the same event to the
        /// system monitor.
        /// </summary>
        private void AcqMonitorProviderOnDeviceStatusChanged(object sender, DeviceStatusChangedEventArgs args)
        {
            _logger?.LogInformation("AcqMonitorProviderOnDeviceStatusChanged: before calling acquisitionManager");
            // side effect of responding to this event is updating status of "last device"
            // this trigger calls to acquireX (acquisition manager) so that acquireX becomes in sync with latest device sys status
            _acquisitionManager?.UpdateTheLastDeviceStatusInfo(args.DeviceStatus);
            _systemMonitor?.RaiseEvent(args);
            _logger?.LogInformation("AcqMonitorProviderOnDeviceStatusChanged: after raise event");
        }
    }
}
