/*
 * Wraps the remote acquisition service behind calls to connect, pause, resume, start and stop
 * runs, query sequences, samples, run state and device status, and submit or extend sequences.
 * Connecting goes through ConnectToAcquisitionService, which checks the Windows service state and
 * then runs EstablishAcquisitionServiceConnection on a worker with a timeout. That method gets the
 * server proxy, reads instrument names through a Polly retry policy and connects the monitor
 * provider; only then does it store the proxy in _acqService and set the interlocked connected
 * flag. Most public calls check IsConnected first and fall back to false, null or an empty array.
 * Start, run by Autofac once the container is built, connects once; if that fails, it launches a
 * background loop that waits for the service to run and keeps reconnecting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Polly;
using Polly.Retry;
using Thermo.Xcalibur.Common.Models;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Constants;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Models;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data;
using Thermo.Xcalibur.Common.Models.Extensions;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;
using Thermo.Xcalibur.Service.Module.Acquisition.Constants;
using Thermo.Xcalibur.Service.Module.Acquisition.Interfaces;
using Thermo.Xcalibur.Service.Utilities;
using ThermoFisher.Foundation.Acquisition;
using ThermoFisher.Foundation.Configuration;
using ThermoFisher.Foundation.Data;
using AcquisitionSample = ThermoFisher.Foundation.Acquisition.AcquisitionSample;
using IAcquisition = ThermoFisher.Foundation.Acquisition.IAcquisition;

namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    /// <summary>
    /// This class handles all communication to the Thermo Foundation Acquisition Service.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class AcquisitionManager : DisposableObject, IAcquisitionManager, IStartable
    {
        /// <summary>
        /// Device name that IsMsSimulatorConfigured looks for in the cached device statuses.
        /// </summary>
        private const string MsSimulatorName = "SimulationMS";
        /// <summary>
        /// Values held in _isConnectedToAcquisitionService; an int is used so Interlocked.Exchange
        /// can swap the state atomically.
        /// </summary>
        private const int Connected = 1;
        private const int Disconnected = 0;
        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE whose subkey count GetCurrentConfigDevices returns at each
        /// connect; a count of zero makes every device status query return an empty array without
        /// calling the service.
        /// </summary>
        private const string RegTopLevelCurrentConfigDevicesKey = @"Software\Wow6432Node\Daltelix\Xcalibur\CurrentConfig";
        /// <summary>
        /// Connected with the proxy in EstablishAcquisitionServiceConnection, subscribed right
        /// after, then unsubscribed and disconnected in DisconnectFromAcquisitionService.
        /// </summary>
        private readonly IAcquisitionMonitorProvider _acquisitionMonitorProvider;

        private readonly ILogger _logger;
        /// <summary>
        /// _wait10Seconds is the pause between attempts in the reconnect loop; _wait2Minutes is the
        /// connect timeout used by Start, that loop, InsertSample and both submit paths.
        /// </summary>
        private readonly TimeSpan _wait10Seconds;
        private readonly TimeSpan _wait2Minutes;

        /// <summary>
        /// Both policies are built once in InitializeRetryPolicies and retry on any exception or on
        /// a non-null empty array, so a single call can block for about a minute.
        /// </summary>
        private Policy<string[]> _getInstrumentNameRetryPolicy;
        private Policy<DeviceStatusInfo[]> _getAllDevicesStatusInformationRetryPolicy;

        /// <summary>
        /// Proxy to the service; assigned only after a connect succeeds in full, and set to null at
        /// the end of DisconnectFromAcquisitionService.
        /// </summary>
        private IAcquisition _acqService;
        /// <summary>
        /// Filled by the connect overload, with localhost and 9920 as defaults, and passed back to
        /// AcquisitionService.Disconnect when tearing down.
        /// </summary>
        private string _computerName;
        private int _tcpPort = -1;
        /// <summary>
        /// Instrument configuration names read at connect time; the first becomes
        /// _activeNamedInstrumentConfiguration, which is the target for submissions and
        /// SetAllDevicesOperationMode and starts as an empty string.
        /// </summary>
        private string[] _namedInstrumentConfigurations;
        private string _activeNamedInstrumentConfiguration;
        /// <summary>
        /// Registry subkey count read before each connect; GetAllDevicesStatusInformation only
        /// queries the service when this is above zero.
        /// </summary>
        private int _numOfConfiguredDevices;
        /// <summary>
        /// Holds Connected or Disconnected; it is written only through Interlocked.Exchange and
        /// read through IsConnected.
        /// </summary>
        private int _isConnectedToAcquisitionService;
        /// <summary>
        /// Replaced on every MonitorAcquisitionServiceStartEvent call and cancelled on disconnect;
        /// the token is passed to Task.Run, while the loop itself checks IsDisposed and whether it
        /// has connected.
        /// </summary>
        private CancellationTokenSource _monitorAcquisitionServiceStartEventTokenSource;
        /// <summary>
        /// Cache overwritten by every GetAllDevicesStatusInformation call, patched by
        /// UpdateTheLastDeviceStatusInfo and read by IsMsSimulatorConfigured; it starts empty, so
        /// simulator detection is false until the first fetch.
        /// </summary>
        private DeviceStatusInfo[] _lastDeviceStatusInfo;

        /// <summary>
        /// Raised after each connect attempt that reaches the service, meaning it was not already
        /// connected and the service was running; the string argument is the error text, or empty
        /// on success.
        /// </summary>
        public event EventHandler<string> RequestConnectFinishedNotification;

        /// <summary>
        /// Initializes a new instance of the <see cref="AcquisitionManager" /> class.
        /// </summary>
        /// <param name="acquisitionMonitorProvider">The acquisition monitor provider.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public AcquisitionManager(IAcquisitionMonitorProvider acquisitionMonitorProvider, ILoggerFactory loggerFactory)
        {
            _acquisitionMonitorProvider = acquisitionMonitorProvider;
            _activeNamedInstrumentConfiguration = string.Empty;
            // The logger category is the namespace name, not the type name.
            _logger = loggerFactory.CreateLogger(typeof(AcquisitionManager).Namespace);
            _isConnectedToAcquisitionService = Disconnected;
            _wait10Seconds = new TimeSpan(0, 0, 10);
            _wait2Minutes = new TimeSpan(0, 2, 0);
            _lastDeviceStatusInfo = Array.Empty<DeviceStatusInfo>();
            // Policies must exist before any connect, because
            // EstablishAcquisitionServiceConnection and the device status helper call them.
            InitializeRetryPolicies();

            _logger?.LogInformation($"[AcquisitionManager.ctor] [{Thread.CurrentThread.ManagedThreadId}] Created");
        }

        /// <summary>
        /// Reset to empty and then reassigned on each GetDeviceErrorMessage call; it keeps the last
        /// result for readers that do not await that call.
        /// </summary>
        public string DeviceErrorMessage { get; private set; }

        /// <summary>
        /// Try to connect to acquisition service with timeout
        /// </summary>
        /// <param name="timeout">The timeout to connect</param>
        /// <returns>return true if successfully connected</returns>
        public async Task<bool> ConnectToAcquisitionService(TimeSpan timeout)
        {
            // The whole check runs on the thread pool, and the final IsConnected value is the
            // result for every branch, so an already connected instance returns true without
            // raising the notification.
            return await Task.Run(() =>
            {
                // Checked even when already connected; if the service is start-pending, this can
                // poll for up to two seconds before going on.
                var isServiceRunning = IsAcquisitionServiceRunning();

                if (IsConnected)
                {
                    _logger?.LogInformation("[AcquisitionManager:ConnectToAcquisitionService] Already connected");
                }
                else if (!isServiceRunning)
                {
                    _logger?.LogWarning("[AcquisitionManager:ConnectToAcquisitionService] Acquisition Service is not running");
                }
                else
                {
                    // When the token fires, Wait throws OperationCanceledException, which ends
                    // this wait after the timeout; the connect work already started is not
                    // interrupted and may still finish and set the connected flag later.
                    using var cts = new CancellationTokenSource(timeout);
                    var errorMsg = string.Empty;
                    try
                    {
                        var task = Task.Run(() => EstablishAcquisitionServiceConnection(), cts.Token);
                        task.Wait(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Fixed timeout text that becomes both the logged error and the
                        // notification argument.
                        errorMsg = "Timeout: The Acquisition Service is not running. Restart your computer, or contact the system administrator for assistance.";
                    }
                    catch (AggregateException ex)
                    {
                        // EstablishAcquisitionServiceConnection throws a plain Exception carrying
                        // its message; Wait wraps it in AggregateException, and Flatten recovers
                        // the inner message.
                        errorMsg = ex.Flatten().InnerException?.Message ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                    }

                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        _logger?.LogError("[AcquisitionManager:ConnectToAcquisitionService] Error: " + errorMsg);
                    }

                    // Each handler is invoked in parallel through DynamicInvoke with this instance
                    // and the error text; an exception from any handler comes out of
                    // Parallel.ForEach as an AggregateException and faults the returned task.
                    if (RequestConnectFinishedNotification != null)
                    {
                        Parallel.ForEach(RequestConnectFinishedNotification.GetInvocationList(), listener =>
                        {
                            listener?.DynamicInvoke(new object[] { this, errorMsg });
                        });
                    }
                }

                return IsConnected;
            });
        }

        public bool IsConnected => _isConnectedToAcquisitionService == Connected;

        /// <summary>
        /// Check the acquisition service is paused or not
        /// </summary>
        public bool IsPaused()
        {
            // When disconnected this returns false, so callers cannot tell "not paused" apart from
            // "not connected" except through the log.
            if (IsConnected)
            {
                return _acqService.IsPaused(string.Empty); //Instrument Default
            }

            _logger?.LogInformation($"[AcquisitionManager.IsPaused] [{Thread.CurrentThread.ManagedThreadId}] - not connected to acquisition service");
            return false;
        }

        /// <summary>
        /// Pause the acquisition
        /// </summary>
        public async Task<bool> Pause()
        {
            // Checks the paused state first and returns true only when it actually sent a pause;
            // it returns false when already paused or disconnected.
            return await Task.Run(() =>
            {
                if (IsConnected)
                {
                    var managedThreadId = Thread.CurrentThread.ManagedThreadId;
                    if (!_acqService.IsPaused(string.Empty))
                    {
                        _acqService.Pause(string.Empty);
                        _logger?.LogInformation($"[AcquisitionManager.Pause] [{managedThreadId}] - called PAUSE acquisition");
                        return true;
                    }

                    _logger?.LogInformation($"[AcquisitionManager.Pause] [{managedThreadId}] Acquisition Service was already Paused");
                }

                return false;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Resume the acquisition
        /// </summary>
        public async Task<bool> Resume()
        {
            // Mirrors Pause: true only when the service was paused and a resume was sent; false
            // when already running or disconnected.
            return await Task.Run(() =>
            {
                if (IsConnected)
                {
                    var managedThreadId = Thread.CurrentThread.ManagedThreadId;
                    if (_acqService.IsPaused(string.Empty))
                    {
                        _acqService.Resume(string.Empty);
                        _logger?.LogInformation($"[AcquisitionManager.Resume] [{managedThreadId}] called RESUME acquisition");
                        return true;
                    }

                    _logger.LogInformation($"[AcquisitionManager.Resume] [{managedThreadId}] Acquisition Service was already Resume");
                }

                return false;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Start the run
        /// </summary>
        public async Task<bool> StartRun()
        {
            // The && short-circuits, so no thread-pool work is queued when disconnected; otherwise
            // the result is whatever the service's StartRun returns for the default instrument.
            return IsConnected && await Task.Run(() =>
           {
               var managedThreadId = Thread.CurrentThread.ManagedThreadId;
               bool ret = _acqService.StartRun(string.Empty); //Instrument Default
               _logger?.LogInformation($"[AcquisitionManager.StartRun] [{managedThreadId}] {(ret ? "return true" : "return false")} ");
               return ret;
           }).ConfigureAwait(false);
        }

        /// <summary>
        /// Stop the run
        /// </summary>
        public Task<bool> StopRun()
        {
            // Not async: it returns the worker task directly when connected, and an already
            // completed false task otherwise.
            if (IsConnected)
            {
                return Task.Run(() =>
                       {
                           var managedThreadId = Thread.CurrentThread.ManagedThreadId;
                           bool ret = _acqService.StopRun(string.Empty);
                           _logger?.LogInformation($"[AcquisitionManager.StopRun] [{managedThreadId}] {(ret ? "return true" : "return false")}");
                           return ret;
                       });
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Gets the information of a sample.
        /// </summary>
        /// <returns>Returns the sample information, or null if not available.</returns>
        public async Task<SampleInformationModel> GetSampleInformation(Guid sequenceId, Guid sampleId)

        {
            // Returns null when disconnected, when the sample is not found, or when any exception
            // occurs, which is logged.
            return await Task.Run(() =>
            {
                try
                {
                    if (IsConnected)
                    {
                        AcquisitionSample acqSample = GetSample(sequenceId, sampleId);
                        if (acqSample is object)
                        {
                            // A single sample is mapped here, so the ref row counter starts at 1
                            // in a local variable that is then discarded.
                            int acqRowNumber = 1;
                            return CreateSampleInformation(acqSample, ref acqRowNumber);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[AcquisitionManager.GetSampleInformation]");
                }

                return null;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the default instrument queue
        /// </summary>
        /// <param name="instrumentName">The instrument name.</param>
        public async Task<Guid[]> GetSequenceQueue(string instrumentName = "")
        {
            // An empty instrument name selects the service default; disconnection and exceptions
            // both give an empty array.
            return await Task.Run(() =>
            {
                try
                {
                    if (IsConnected)
                    {
                        return _acqService.GetSequenceQueue(instrumentName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[AcquisitionManager.GetSequenceQueue]");
                }

                return new Guid[0];
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Remove Samples from the default instrument queue
        /// </summary>
        /// <param name="seqId">the sequence id</param>
        /// <param name="sampleIds">the list of sample ids</param>
        public async Task<bool> RemoveSamples(Guid seqId, Guid[] sampleIds)
        {
            // Targets the default instrument through the empty name; false covers disconnection, a
            // service refusal and exceptions alike.
            return await Task.Run(() =>
            {
                try
                {
                    if (IsConnected)
                    {
                        return _acqService.RemoveSamples(string.Empty, seqId, sampleIds);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[AcquisitionManager.DeleteSamples]");
                }

                return false;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Submit the sequence to the Foundation Acquisition Service.
        /// Internally it checks if experiment can be submitted using Gateshead or AcquireX. Once that decision
        /// has been made, it calls either SubmitGatesheadSequence() or SubmitAcquireXSequence()
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="experiment">The experiment to submit.</param>
        /// <param name="error">The error message, if any.</param>
        /// <returns>Returns true if the sequence was submitted successfully; otherwise false.</returns>
        public bool SubmitSequence(string jobId, IExperiment experiment, out string error)
        {
            // Standard and Gateshead both reach SubmitStandardSequence through
            // SubmitGatesheadSequence; Unknown sets an error, and any other enum value falls to
            // the final false with an empty error.
            try
            {
                error = string.Empty;

                // The submission path is chosen from the experiment's capabilities, not from its
                // settings.
                var submitExperimentType = CapabilitiesManager.GetSubmittedExperimentType(experiment);

                switch (submitExperimentType)
                {
                    case SubmitExperimentType.Standard:
                    case SubmitExperimentType.Gateshead:
                        return SubmitGatesheadSequence(jobId, experiment, out error);

                    case SubmitExperimentType.AcquireX:
                        return SubmitAcquireXSequence(jobId, experiment, out error);

                    case SubmitExperimentType.Unknown:
                        error = "AcquisitionManager.SubmitSequence: Unknown experiment";
                        break;
                }
            }
            catch (Exception ex)
            {
                // This also catches failures thrown inside the submit helpers, such as a jobId
                // that is not a GUID or a missing audit object, and turns them into the error
                // text.
                error = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Adds one injection to a sequence that is already running; the service position is index
        /// + 1, so index 3 inserts at position 4, right after the row passed in.
        /// </summary>
        public bool InsertSample(Guid runningAcquireXsequenceId, string jobId, IExperiment experiment, IInjection injection, int index, int displayRowNum, out string error)
        {
            // Blocks the caller through Result until the connect returns; when already connected
            // this returns at once.
            var task = ConnectToAcquisitionService(_wait2Minutes);

            error = string.Empty;
            if (!task.Result)
            {
                error = ErrorStrings.AcqServiceNotAvailable;
                _logger?.LogError("[AcquisitionManager.InsertSample] Error acquisition service is not running");
                return false;
            }

            try
            {
                var settings = experiment.Settings as AcquisitionSettings;
                // A new acquisition sample id is written onto the injection before the sample is
                // built, so the injection keeps that id even if the insert later fails.
                injection.AcqSampleId = Guid.NewGuid();
                AcquisitionSample acqInjection;
                // Startup and shutdown rows are recognised by the literal sample id text; only
                // these two get a method-only sample with hidden ReInjectData.
                switch (injection.SampleId)
                {
                    case "Startup Method":
                        acqInjection = new AcquisitionSample(settings.StartupInstrumentMethod)
                        {
                            Id = injection.AcqSampleId,
                            IsStartUpMethod = true,
                            Comment = "Startup Method",
                        };
                        // ReInjectData carries the original injection id and display row, and
                        // hides the label in the display.
                        acqInjection.SetSampleExtensionInfo(new ReInjectData
                        {
                            Id = injection.Id,
                            DisplayRowNumber = displayRowNum,
                            DisplayLabel = InjectionDisplayLabel.Hide,
                        });
                        break;

                    case "Shutdown Method":
                        acqInjection = new AcquisitionSample(settings.ShutdownInstrumentMethod)
                        {
                            Id = injection.AcqSampleId,
                            IsShutDownMethod = true,
                            Comment = "Shutdown Method",
                        };
                        acqInjection.SetSampleExtensionInfo(new ReInjectData
                        {
                            Id = injection.Id,
                            DisplayRowNumber = displayRowNum,
                            DisplayLabel = InjectionDisplayLabel.Hide,
                        });
                        break;

                    default:
                        // Regular rows are converted with isReinjected true and isHiddenInjection
                        // false, and numbered with the caller's display row.
                        acqInjection = new AcquisitionSample(injection.ConvertSample(displayRowNum, isReinjected: true, isHiddenInjection: false));
                        break;
                }

                // An empty instrument name targets the default instrument; a false return is
                // logged and reported as a failed insert.
                if (!_acqService.InsertSample(string.Empty, runningAcquireXsequenceId, index + 1, acqInjection))
                {
                    error = "[AcquisitionManager.InsertSample] Failed to insert injection";
                    _logger?.LogError(error);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AcquisitionManager.InsertSample]");
                error = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Gets the sequence information from the Foundation Acquisition Service using the sequence id as the identifier.
        /// </summary>
        /// <param name="sequenceId">The id of the sequence to be retrieved.</param>
        /// <param name="instrumentName">The instrument name.</param>
        /// <returns>Returns the sequence for the identifier provided.</returns>
        public AcquisitionSequenceInfo GetSequenceInfo(Guid sequenceId, string instrumentName)
        {
            // Returns null when disconnected (GetSequence returns null then), when the sequence is
            // unknown, or on any exception, which is logged.
            try
            {
                var acqSequence = GetSequence(sequenceId, instrumentName);

                if (acqSequence is not null)
                {
                    // Private metadata is optional; when present it is parsed from the JSON that
                    // the submit methods stored in SequencePrivateMetadataJson.
                    OtherSubmitSequenceData privateMetaData = acqSequence.SequencePrivateMetadataJson == null
                        ? null
                        : new OtherSubmitSequenceData(acqSequence.SequencePrivateMetadataJson);

                    var seqInfo = new AcquisitionSequenceInfo()
                    {
                        Id = acqSequence.Id,
                        ApplicationName = acqSequence.ApplicationName,
                        SequenceFileName = acqSequence.AcquisitionParameters.OriginalSequenceFileName,
                        WorkingSequenceFileName = acqSequence.AcquisitionParameters.WorkingSequenceFileName,
                        OtherSequenceData = privateMetaData,
                    };
                    // Labels are copied into the existing ExperimentUserLabels array; if that
                    // array is shorter, CopyTo throws and the method returns null.
                    if (acqSequence.AcquisitionParameters?.UserLabels?.Length > 0)
                    {
                        acqSequence.AcquisitionParameters?.UserLabels.CopyTo(seqInfo.ExperimentUserLabels, 0);
                    }
                    // Row numbers restart at 1 on each call and advance through the ref parameter
                    // as each sample is mapped.
                    int rowNumber = 1;

                    // Get the acquisition samples with just the data we care about.
                    foreach (ThermoFisher.Foundation.Acquisition.AcquisitionSample acquisitionSample in acqSequence.AcquisitionSamples)
                    {
                        seqInfo.AcquisitionSamples.Add(CreateSampleInformation(acquisitionSample, ref rowNumber));
                    }

                    return seqInfo;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[AcquisitionManager.GetSequenceInfo]");
            }

            return null;
        }
        /// <summary>
        /// Removes one sample from the default instrument's queue; false covers disconnection,
        /// refusal and exceptions.
        /// </summary>
        public async Task<bool> RemoveSample(Guid seqId, Guid sampleId)
        {
            return await Task.Run(() =>
                {
                    try
                    {
                        if (IsConnected)
                        {
                            // The hidden AcquireX injection is recognised by its fixed acquisition
                            // sample id, and only the log text changes.
                            var description = sampleId == HiddenInjection.AcquisitionSampleId
                                ? "Dummy Injection"
                                : "Regular Injection";
                            _logger?.LogInformation($"[AcquisitionManager.DeleteSample] deleted an injection - sequence ID {seqId}, sample ID {sampleId}, {description}");

                            if (_acqService.RemoveSample(string.Empty, seqId, sampleId))
                            {
                                return true;
                            }

                            _logger?.LogError($"[AcquisitionManager.DeleteSample] not able to delete an injection - sequence ID {seqId}, sample ID {sampleId}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "[AcquisitionManager.DeleteSample]");
                    }

                    return false;
                })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Remove the sequence from the instrument queue
        /// </summary>
        /// <param name="seqId">The sequence id</param>
        public async Task<bool> RemoveSequence(Guid seqId)
        {
            // No IsConnected check: after a disconnect _acqService is null, so the
            // null-conditional yields false instead of calling the service.
            return await Task.Run(() => _acqService?.RemoveSequence(string.Empty, seqId) ?? false).ConfigureAwait(false);
        }

        /// <summary>
        /// Check the if the injection runs on the selected configuration.
        /// </summary>
        /// <param name="instrumentName">The instrument name of the current acquisition configuration.</param>
        /// <returns>Returns true if the run is in progress or the current sample is being processed. Otherwise false.
        /// </returns>
        public async Task<bool> CheckIsInjectionInActiveState(string instrumentName)
        {
            // NotRunning, Stopping or a null state give false, and RunInProgress gives true; any
            // other state is true only if the current sample, looked up by its ids, reports
            // Processing. For example, DownloadingMethod with a sample in Processing returns true.
            return await Task.Run(() =>
            {
                try
                {
                    var runState = GetRunStateInfo(instrumentName);
                    // When disconnected, GetRunStateInfo builds a NotRunning state, so this
                    // returns false without calling the service.
                    if (runState is null || runState.RunState == RunState.NotRunning || runState.RunState == RunState.Stopping)
                    {
                        return false;
                    }

                    if (runState.RunState == RunState.RunInProgress)
                    {
                        return true;
                    }

                    var sequenceId = runState.SequenceId;
                    var sampleId = runState.SampleId;

                    // Empty ids mean the service named no current sample, so nothing is looked up
                    // and the result is false.
                    if (IsConnected && sequenceId != Guid.Empty && sampleId != Guid.Empty)
                    {
                        var sample = _acqService.GetSample(instrumentName, sequenceId, sampleId);
                        return sample != null && sample.Status == SampleStatus.Processing;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex.ToMessageAndCompleteStacktrace());
                }

                return false;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Implementation of Autofac IStartable indicating that
        /// component wants to auto-start when the container is built
        /// </summary>
        public void Start()
        {
            // Blocks container startup for up to the two-minute timeout; on failure, reconnecting
            // moves to the background loop.
            var result = ConnectToAcquisitionService(_wait2Minutes).Result;
            if (!result)
            {
                MonitorAcquisitionServiceStartEvent();
            }
        }

        /// <summary>
        /// Disconnect from acquisition service
        /// </summary>
        /// <param name="disposing">The Disposing flag.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The disconnect is not awaited, so Dispose returns before the service connection is
            // closed; its errors are only logged.
            DisconnectFromAcquisitionService().FireAndForget(ex => _logger.LogError(ex.ToMessageAndCompleteStacktrace()));

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnects from the Thermo Foundation Acquisition Service.
        /// </summary>
        public async Task DisconnectFromAcquisitionService()
        {
            // Cancelling the monitor token first keeps a reconnect loop that has not started yet
            // from running after this disconnect.
            _monitorAcquisitionServiceStartEventTokenSource?.Cancel(false);

            if (IsConnected)
            {
                // The flag is cleared before unsubscribing, so concurrent callers see the instance
                // as disconnected while the remote cleanup runs.
                Interlocked.Exchange(ref _isConnectedToAcquisitionService, Disconnected);
                await Task.Run(() =>
                {
                    try
                    {
                        Unsubscribe();
                        _acquisitionMonitorProvider?.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "[AcquisitionManager.DisconnectFromAcquisitionService] Error removing acquisition monitor:");
                    }
                    finally
                    {
                        // In finally, so the service-level disconnect for the stored computer and
                        // port runs even when unsubscribing or disconnecting the monitor throws.
                        AcquisitionService.Disconnect(_computerName, _tcpPort);
                    }
                }).ConfigureAwait(false);
            }
            else
            {
                Interlocked.Exchange(ref _isConnectedToAcquisitionService, Disconnected);
            }

            // Make sure this instance is not used after a disconnect.
            _acqService = null;
        }

        /// <summary>
        /// Monitor acquisition service startup event, to connect to
        /// acquisition service until success.
        /// </summary>
        public void MonitorAcquisitionServiceStartEvent()
        {
            // Each call cancels the previous token source and creates a new one; the loop runs
            // until it connects or the instance is disposed, and the token only matters if it is
            // cancelled before the task starts.
            _monitorAcquisitionServiceStartEventTokenSource?.Cancel(false);
            _monitorAcquisitionServiceStartEventTokenSource = new CancellationTokenSource();

            Task.Run(() =>
            {
                var connected = false;
                while (!connected && !IsDisposed)
                {
                    try
                    {
                        _logger?.LogInformation(
                            "[AcquisitionManager.MonitorAcquisitionServiceStartEvent] ***Start***");
                        // WaitForStatus has no timeout here, so each pass can block until the
                        // service reaches Running; a missing service throws
                        // InvalidOperationException, which is logged before the loop retries.
                        using var sc = new ServiceController(AcquisitionServiceStrings.AcqusitionServiceName);
                        sc.WaitForStatus(ServiceControllerStatus.Running);
                        // IsDisposed is checked again after the wait, since disposal may have
                        // happened while this thread was blocked.
                        connected = !IsDisposed && ConnectToAcquisitionService(_wait2Minutes).Result;
                    }
                    catch (ArgumentException ex)
                    {
                        _logger?.LogError(ex, "[AcquisitionManager.MonitorAcquisitionServiceStartEvent] ArgumentException");
                    }
                    catch (Win32Exception ex)
                    {
                        _logger?.LogError(ex, "[AcquisitionManager.MonitorAcquisitionServiceStartEvent] Win32Exception");
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger?.LogError(ex, "[AcquisitionManager.GetAcquisitionServiceState] InvalidOperationException");
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "[AcquisitionManager.GetAcquisitionServiceState] Exception");
                    }
                    finally
                    {
                        _logger?.LogInformation(
                            "[AcquisitionManager.MonitorAcquisitionServiceStartEvent] ***End***");

                        //If the connection did not work, we will retry in 10 secs.
                        if (!connected && !IsDisposed)
                        {
                            _logger?.LogError("[AcquisitionManager.MonitorAcquisitionServiceStartEvent] Not able to connect to acquisition service, will retry it in 10 seconds");
                            Thread.Sleep(_wait10Seconds);
                            // After a failed attempt the loop sleeps 10 seconds and then clears
                            // any partial connection (flag and proxy) without waiting, so the next
                            // pass starts from a disconnected state.
                            DisconnectFromAcquisitionService().FireAndForget(ex => _logger.LogError(ex.ToMessageAndCompleteStacktrace()));
                        }
                    }
                }
            }, _monitorAcquisitionServiceStartEventTokenSource.Token);
        }

        /// <summary>
        /// Get the all devices status.
        /// </summary>
        /// <returns>Returns the details status of the devices.</returns>
        public DeviceDetailStatus[] GetAllDevicesStatus(string instrumentName)
        {
            // Also refreshes _lastDeviceStatusInfo as a side effect; disconnection, zero
            // configured devices and exceptions all give an empty array.
            try
            {
                if (IsConnected)
                {
                    var statuses = GetAllDevicesStatusInformation(instrumentName);

                    // Each service status is converted into the application's device model.
                    var devices = statuses.Select(d => d.ConvertDeviceStatusInfoToDeviceModelInfo()).ToArray();

                    return devices;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AcquisitionManager.GetSequenceQueue]");
            }

            return new DeviceDetailStatus[0];
        }

        /// <summary>
        /// Update the device status (it will be used to handle exceptional cases)
        /// </summary>
        /// <param name="deviceStatus">The device status.</param>
        public void UpdateTheLastDeviceStatusInfo(DeviceDetailStatus deviceStatus)
        {
            // Does nothing for a null argument or an empty cache; otherwise it replaces the first
            // cached entry with the same name, and only when the detail object wraps a
            // DeviceStatusInfo.
            if ((deviceStatus is null) || (_lastDeviceStatusInfo is null) || _lastDeviceStatusInfo.Length == 0)
            {
                return;
            }

            var deviceName = deviceStatus.Name;
            int indx = Array.FindIndex(_lastDeviceStatusInfo, l => l.Name == deviceName);
            if (indx >= 0 && deviceStatus.AcqDeviceStatus is DeviceStatusInfo acqDeviceStatus)
            {
                _lastDeviceStatusInfo[indx] = acqDeviceStatus;
            }
        }

        /// <summary>
        /// Set All Device operation mode
        /// </summary>
        /// <param name="mode">the operation mode</param>
        public async Task SetAllDevicesOperationMode(DeviceOperatingModeEnum mode)
        {
            // Devices are listed for the active configuration and switched one at a time in order;
            // each switch goes to DefaultInstrumentName.
            var devices = GetAllDevicesStatus(_activeNamedInstrumentConfiguration);
            if (devices != null && devices.Length > 0)
            {
                foreach (var device in devices)
                {
                    await SetDeviceOperatingMode(device.Name, mode).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Set Device operation mode
        /// </summary>
        /// <param name="deviceName">the device name</param>
        /// <param name="operatingMode">the operation mode of the device</param>
        public Task SetDeviceOperatingMode(string deviceName, DeviceOperatingModeEnum operatingMode)
        {
            if (IsConnected)
            {
                // Online is both the starting value and the result for any enum value not listed;
                // Simulation maps to the service's Simulate mode.
                var deviceOperatingMode = DeviceOperatingMode.Online;
                switch (operatingMode)
                {
                    case DeviceOperatingModeEnum.Online:
                        deviceOperatingMode = DeviceOperatingMode.Online;
                        break;

                    case DeviceOperatingModeEnum.Offline:
                        deviceOperatingMode = DeviceOperatingMode.Offline;
                        break;

                    case DeviceOperatingModeEnum.Simulation:
                        deviceOperatingMode = DeviceOperatingMode.Simulate;
                        break;
                }

                // A synchronous remote call; the method returns an already completed task, so
                // awaiting it adds no concurrency.
                _acqService.SetDeviceOperatingMode(DefaultInstrumentName, deviceName, deviceOperatingMode);
            }

            return Task.CompletedTask;
        }

        public SystemInfo GetSystemInformation()
        {
            // Lists every instrument with its devices; with no proxy, GetInstrumentName returns an
            // empty array, the list stays empty, and the server and default names become empty and
            // "Unknown".
            SystemInfo ret = new();

            // Goes through the retry policy, so if the service reports no names, this can take up
            // to 120 × 0.5 s = 60 s before returning an empty array.
            string[] names = GetInstrumentName(_acqService);
            List<InstrumentModelInfo> instrumentInfo = new();
            foreach (string name in names)
            {
                // Each call overwrites _lastDeviceStatusInfo, so afterwards the cache holds the
                // devices of the last instrument in the list.
                var devices = GetAllDevicesStatus(name);
                instrumentInfo.Add(new InstrumentModelInfo()
                {
                    Name = name,
                    Description = string.Empty,
                    Devices = devices
                });
            }

            ret.Initialize(_acqService?.ServerName ?? string.Empty, DefaultInstrumentName, instrumentInfo);
            return ret;
        }

        /// <summary>
        /// Gets the information about the current state of the acquisition.
        /// </summary>
        /// <returns>Returns the information about the current state of the acquisition.</returns>
        public RunStateModelInfo GetRunStateInformation()
        {
            try
            {
                // When disconnected this is a synthesized NotRunning state rather than null, so
                // the model is still built, with a null sequence info.
                var runState = GetRunStateInfo(DefaultInstrumentName); // Instrument Default
                if (runState is null)
                {
                    _logger?.LogInformation("AcquisitionManager.GetRunStateInformation: return NULL");
                    return null;
                }

                // An empty instrument name asks the service for the default instrument's sequence;
                // null comes back if it is unknown or unreachable.
                AcquisitionSequenceInfo sequenceInfo = GetSequenceInfo(runState.SequenceId, string.Empty);

                string runStateString = GetRunStateString(sequenceInfo, runState.RunState, runState.RunStateAlias, runState.SampleId);
                return new RunStateModelInfo(runState.SequenceId.ToString(), runState.RunState)
                {
                    AcqRunStateAlias = runStateString,
                    SequenceId = runState.SequenceId,
                    SampleId = runState.SampleId,
                    SequenceInfo = sequenceInfo,
                    IsPaused = IsPaused(),
                };
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.ToMessageAndCompleteStacktrace());

                return null;
            }
        }

        /// <summary>
        /// Check if there are any errors on the devices that are part of the acquisition.
        /// If it detects a device with errors, populate the AcquisitionManager.DeviceErrorMessage with a string
        /// describing the error.
        /// </summary>
        /// <returns>Returns the new string for the AcquisitionManager.DeviceErrorMessage if it detects a device with errors.</returns>
        public async Task<string> GetDeviceErrorMessage()
        {
            // Cleared before the remote query, so a failure returns an empty string instead of the
            // previous message.
            DeviceErrorMessage = string.Empty;

            try
            {
                DeviceErrorMessage = await Task.Run(() =>
                {
                    var deviceErrorMessage = string.Empty;

                    // Uses the retry-backed helper for the default instrument; it also replaces
                    // the cached device statuses.
                    var deviceStatuses = GetAllDevicesStatusInformation(string.Empty);

                    // Look for an device whose status is in error.
                    foreach (var deviceStatus in deviceStatuses)
                    {
                        if (deviceStatus.Status == DeviceStatus.Error)
                        {
                            // Messages are joined with no separator: two failing devices A and B
                            // give "The device A reported an error while acquiring.The device B
                            // reported an error while acquiring."
                            deviceErrorMessage += "The device " +
                                                  deviceStatus.Description + " reported an error while acquiring.";
                        }
                    }

                    return deviceErrorMessage;
                }).ConfigureAwait(false);
            }
            catch (AggregateException aex)
            {
                _logger?.LogError("AcquisitionManager.GetDeviceErrorMessage:" + Environment.NewLine + aex.ToFlatten());
            }
            catch (Exception ex)
            {
                _logger?.LogError("AcquisitionManager.GetDeviceErrorMessage:" + Environment.NewLine + ex.ToMessageAndCompleteStacktrace());
            }

            return DeviceErrorMessage;
        }

        /// <summary>
        /// Given a RunState and sequence name and sample name, build a text String which describes the current status
        /// that the acquisition is performing.
        /// </summary>
        /// <param name="acqSequenceInfo">The sequence information.</param>
        /// <param name="runState">The current run state.</param>
        /// <param name="runStateAlias">The alias set by the monitor.</param>
        /// <param name="sampleId">The id of the sample running.</param>
        /// <returns>Returns the run state as a string.</returns>
        public string GetRunStateString(AcquisitionSequenceInfo acqSequenceInfo, RunState runState, string runStateAlias, Guid sampleId)
        {
            string runStateString = runStateAlias; // default to the monitors run state identifier

            // Most states return the alias when it has text, and a fixed label otherwise:
            // DownloadingMethod with an empty alias gives "Downloading", with alias "Flushing" it
            // gives "Flushing". NotRunning, NotConnected and unlisted states break out and return
            // an empty string.
            switch (runState)
            {
                // States that still require the monitors run state identifier
                case RunState.NotRunning:
                case RunState.NotConnected:
                    break;

                // States that do not require the monitors run state identifier
                case RunState.LoadingDevices:
                    // LoadingDevices ignores the alias and always reports the fixed text.
                    return "Loading Devices";

                case RunState.Starting:
                case RunState.CheckingDevices:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Check Devices" : runStateString;

                case RunState.ReadyToSendBarcode:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Ready to Download" : runStateString;

                case RunState.Bracketing:
                case RunState.WaitingForBarcode:
                case RunState.BarcodeRead:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Waiting for Barcode" : runStateString;

                case RunState.DownloadingMethod:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Downloading" : runStateString;

                case RunState.DevicesGettingReady:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Devices are Getting Ready" : runStateString;

                case RunState.AcqPreProgramRunning:
                case RunState.DevicesAcqPreProgRunning:
                    return string.IsNullOrWhiteSpace(runStateString) ? "Pre Acquisition Program Running" : runStateString;

                case RunState.AllDevicesReady:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Ready" : runStateString;

                case RunState.ContactClosureDevicesStarted:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Contact Closure Devices Started" : runStateString;

                case RunState.ControlDeviceStarted:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Control Device Started" : runStateString;

                case RunState.RunInProgress:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Acquiring" : runStateString;

                case RunState.EndingUp:
                    // EndingUp prefers the alias; without one, it looks up the current sample in
                    // the sequence to report a startup or shutdown method, and otherwise falls
                    // back to "Downloading".
                    if (!string.IsNullOrWhiteSpace(runStateAlias))
                    {
                        return runStateAlias;
                    }

                    // Null when the sequence info is missing or empty, or when the sample id is
                    // Guid.Empty.
                    SampleInformationModel sampleInformationModel = GetAcquisitionSampleInfo(acqSequenceInfo, sampleId);
                    if (sampleInformationModel is object)
                    {
                        if (sampleInformationModel.IsStartUpMethod)
                        {
                            return "Startup Method Running";
                        }

                        if (sampleInformationModel.IsShutDownMethod)
                        {
                            return "Shutdown Method Running";
                        }
                    }

                    return "Downloading";

                case RunState.AcqPostProgramRunning:
                case RunState.DevicesPostAcqProgRunning:
                    return string.IsNullOrWhiteSpace(runStateString) ? "Post Acquisition Program Running" : runStateString;

                case RunState.ContactClosureDevicesFinished:
                case RunState.Suspended:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Waiting for Devices" : runStateString;

                case RunState.Stopping:
                    return String.IsNullOrWhiteSpace(runStateString) ? "Devices Stopping" : runStateString;

                // We should never get to this case.
                default:
                break;
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks to see if the MS simulator (name = "SimulationMS") is configured as a device.
        /// </summary>
        /// <returns>Returns true if the MS simulator device configured.</returns>
        public bool IsMsSimulatorConfigured()
        {
            // Depends on the last device status fetch; returns false before any fetch and while
            // the cache is empty.
            return _lastDeviceStatusInfo != null && _lastDeviceStatusInfo.Any(devices => devices.Name == MsSimulatorName);
        }

        /// <summary>
        /// Returns the first non-null sample whose Id matches, or null when there is nothing to
        /// search or the id is Guid.Empty.
        /// </summary>
        private SampleInformationModel GetAcquisitionSampleInfo(AcquisitionSequenceInfo acqSequenceInfo, Guid sampleId)
      => (acqSequenceInfo?.AcquisitionSamples?.Count > 0 && sampleId != Guid.Empty)
            ? acqSequenceInfo.AcquisitionSamples.FirstOrDefault(sampleInfo => sampleInfo != null && sampleInfo.Id == sampleId)
            : null;

        /// <summary>
        /// Gets the name of the default instrument.
        /// </summary>
        private string DefaultInstrumentName
        {
            get
            {
                // "Unknown" is returned while no proxy is stored, for example before connecting or
                // after a disconnect.
                var instrumentName = "Unknown";
                if (_acqService != null)
                {
                    instrumentName = _acqService.DefaultInstrumentName;
                }

                return instrumentName;
            }
        }

        /// <summary>
        /// Connects to the Thermo Foundation Acquisition Service.
        /// </summary>
        /// <exception cref="Exception">Thrown when the connection to the acquisition service fails.</exception>
        private void EstablishAcquisitionServiceConnection()
        {
            // Parameterless entry used by ConnectToAcquisitionService: it reads the configured
            // device count, connects to the local machine on the default port, subscribes the
            // monitor, and turns any error into a thrown Exception.
            string errorMsg = string.Empty;
            _logger?.LogInformation("[AcquisitionManager.EstablishAcquisitionServiceConnection] Enter");
            try
            {
                // Read before connecting, because the successful connect path fetches device
                // status, and that fetch is skipped while the count is zero.
                _numOfConfiguredDevices = GetCurrentConfigDevices();
                var ret = EstablishAcquisitionServiceConnection("localhost", -1, true);
                if (ret)
                {
                    _logger?.LogInformation("[AcquisitionManager.EstablishAcquisitionServiceConnection] Connected to Acquisition Service");
                }
                else
                {
                    errorMsg = "[AcquisitionManager.EstablishAcquisitionServiceConnection] Acquisition service is unavailable";
                }

                // Runs before the finally block checks errorMsg, so the monitor is subscribed even
                // when the connect returned false; the exception is thrown afterwards.
                Subscribe();
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
            }
            finally
            {
                if (!String.IsNullOrEmpty(errorMsg))
                {
                    _logger?.LogError("[AcquisitionManager.EstablishAcquisitionServiceConnection] : " + errorMsg);
                    // Throwing from finally replaces normal completion;
                    // ConnectToAcquisitionService receives it wrapped in AggregateException and
                    // logs its message.
                    throw new Exception(errorMsg);
                }
            }

            _logger?.LogInformation("[AcquisitionManager.EstablishAcquisitionServiceConnection] Exit");
        }

        /// <summary>
        /// Connects to the Thermo Foundation Acquisition Service.
        /// </summary>
        /// <param name="computerName">The computer name.</param>
        /// <param name="tcpPort">The TCP port number</param>
        /// <param name="shouldThrowExceptionOnError">Indicates whether an exception should be thrown when an error occurs.</param>
        /// <returns>True if conencted; otherwise, false.</returns>
        /// <exception cref="Exception">Thrown when the connection fails.</exception>
        private bool EstablishAcquisitionServiceConnection(string computerName, int tcpPort,
            bool shouldThrowExceptionOnError)
        {
            var error = new StringBuilder("");
            var bConnected = false;
            IAcquisition acqService = null;
            // Empty name and -1 select the defaults: ("localhost", -1) connects to localhost on
            // port 9920, and both values are stored for the later disconnect.
            _computerName = string.IsNullOrEmpty(computerName) ? "localhost" : computerName;
            _tcpPort = tcpPort == -1 ? 9920 : tcpPort;

            if (IsConnected)
            {
                // An existing connection is torn down without waiting, so that teardown can still
                // be running while the new proxy is obtained.
                DisconnectFromAcquisitionService()
                    .FireAndForget(ex => _logger.LogError(ex.ToMessageAndCompleteStacktrace()));
            }

            try
            {
                acqService = AcquisitionService.GetServer(_computerName);
                if (acqService is null)
                {
                    _logger?.LogError("[AcquisitionManager.EstablishAcquisitionServiceConnection] AcquisitionService.GetServer returned NULL but did not cause an Exception");
                    error.Append(ErrorStrings.AcqServiceNotAvailable);
                }
                else
                {
                    try
                    {
                        // Check if there are any instruments setup.
                        _namedInstrumentConfigurations = GetInstrumentName(acqService);
                        // An empty list after all retries means no instrument is configured; this
                        // fails the connect with its own message instead of the generic
                        // unavailable text.
                        if (null == _namedInstrumentConfigurations)
                        {
                            error.Append(ErrorStrings.AcqServiceNotAvailable);                        
                        }
                        else if (_namedInstrumentConfigurations.Length == 0)
                        {
                            _logger?.LogInformation("[AcquisitionManager.EstablishAcquisitionServiceConnection] There is no instrument configured.");
                            error.Append("There is no instrument configured.\n");
                        }
                        else
                        {
                            // 1st Instrument configuration is used as default for most API calls.
                            _activeNamedInstrumentConfiguration = _namedInstrumentConfigurations[0];

                            // At least one instrument is available, we will now try to connect the monitor
                            try
                            {
                                // The monitor connects through the new proxy; a false result or a
                                // SystemException both count as the service being unavailable.
                                bConnected = _acquisitionMonitorProvider.Connect(acqService, true);
                                if (!bConnected)
                                {
                                    error.Append(ErrorStrings.AcqServiceNotAvailable);
                                }
                            }
                            catch (SystemException ex)
                            {
                                _logger?.LogError(ex, "[AcquisitionManager.EstablishAcquisitionServiceConnection] _acquisitionMonitorProvider.Connect() - Exception thrown");
                                error.Append(ErrorStrings.AcqServiceNotAvailable);
                            }                        
                        }
                    }
                    catch (SocketException ex)
                    {
                        _logger?.LogError(ex, "[AcquisitionManager.EstablishAcquisitionServiceConnection] acquisitionService.GetInstrumentNames() - Exception thrown");
                        error.Append(ErrorStrings.AcqServiceNotAvailable);
                    }
                }
            }
            catch (SystemException ex)
            {
                _logger?.LogError(ex, "[AcquisitionManager.ConnectToAcquisitionService] acquisitionService.GetServer() - Exception thrown");
                error.Append(ErrorStrings.AcqServiceNotAvailableRetry);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[AcquisitionManager.ConnectToAcquisitionService] acquisitionService.GetServer() - Exception thrown");
                error.Append(ErrorStrings.AcqServiceNotAvailableRetry);
            }

            // Any collected error triggers a fire-and-forget disconnect; whether the caller gets
            // an exception or just false depends on shouldThrowExceptionOnError.
            if (error.Length > 0)
            {
                DisconnectFromAcquisitionService()
                    .FireAndForget(ex => _logger.LogError(ex.ToMessageAndCompleteStacktrace()));

                if (shouldThrowExceptionOnError)
                {
                    throw new Exception(error.ToString());
                }
            }
            else
            {
                // The proxy is stored before the flag is set, so any caller that sees IsConnected
                // also finds _acqService assigned; the device fetch comes last because it requires
                // IsConnected.
                _acqService = acqService;
                Interlocked.Exchange(ref _isConnectedToAcquisitionService, Connected);
                GetAllDevicesStatusInformation(_activeNamedInstrumentConfiguration);
            }

            // Mirrors the monitor connection result: an error only adds text in the branches where
            // this value stayed false.
            return bConnected;
        }

        private string[] GetInstrumentName(IAcquisition acquisitionService)
        {
            // A null service gives an empty array without touching the policy; a null from the
            // service is also turned into an empty array.
            return acquisitionService == null
                ? new string[0]
                : _getInstrumentNameRetryPolicy.Execute(acquisitionService.GetInstrumentNames) ?? new string[0];
        }

        private void InitializeRetryPolicies()
        {
            // 120 retries at 500 ms mean up to about 60 s of waiting per call; a null result is
            // not retried, while an exception or a non-null empty array is.
            int maxRetryCount = 120;
            TimeSpan halfSecondWaitTime = TimeSpan.FromMilliseconds(500);
            _getInstrumentNameRetryPolicy = Policy
                .Handle<Exception>()
                .OrResult<string[]>(names => names is object && names.Length < 1)
                .WaitAndRetry(maxRetryCount, waitTime => halfSecondWaitTime,
                    (result, timeSpan, retryCount, context) =>
                    {
                        // Logs on retries 1, 5, 9 and so on (retryCount % 4 == 1), about once
                        // every two seconds, to limit log volume during long waits.
                        if (retryCount % 4 == 1)
                        {
                            _logger?.LogInformation(
                                $"Polly: Get Instrument Name. {DateTime.Now.ToLocalTime()} result: {(result.Exception is object ? result.Exception.Message : "no instrument names")}");
                        }
                    });

            // Same shape as the name policy; once retries run out, Polly returns the last empty
            // array or rethrows the last exception to the caller.
            _getAllDevicesStatusInformationRetryPolicy = Policy
                .Handle<Exception>()
                .OrResult<DeviceStatusInfo[]>(devices => devices is object && devices.Length < 1)
                .WaitAndRetry(maxRetryCount, waitTime => halfSecondWaitTime,
                    (result, timeSpan, retryCount, context) =>
                    {
                        if (retryCount % 4 == 1)
                        {
                            _logger?.LogInformation(
                                $"Polly: Get All Devices Status Information. {DateTime.Now.ToLocalTime()} result: {(result.Exception is object ? result.Exception.Message : "no devices information")}");
                        }
                    });
        }

        /// <summary>
        /// Subscribes to the Thermo Foundation Acquisition Service.
        /// </summary>
        private void Subscribe()
        {
            // Null-conditional: with no monitor provider, subscribing and unsubscribing do
            // nothing.
            _acquisitionMonitorProvider?.Subscribe();
        }

        /// <summary>
        /// Unsubscribes from the Thermo Foundation Acquisition Service.
        /// </summary>
        private void Unsubscribe()
        {
            _acquisitionMonitorProvider?.Unsubscribe();
        }

        /// <summary>
        /// Gets the sequence from the Foundation Acquisition Service using the sequence id as the identifier.
        /// </summary>
        /// <param name="sequenceId">The id of the sequence to be retrieved.</param>
        /// <param name="instrumentName">The instrument name.</param>
        /// <returns>Returns the sequence for the identifier provided.</returns>
        private AcquisitionSequence GetSequence(Guid sequenceId, string instrumentName)
        {
            // Only RemotingException is caught and logged as null; other exceptions propagate to
            // the caller, such as GetSequenceInfo, which catches them.
            try
            {
                return IsConnected ? _acqService.GetSequence(instrumentName, sequenceId) : null;
            }
            catch(RemotingException e)
            {
                _logger?.LogError(e.Message);
            }

            return null;
        }

        private AcquisitionSample GetSample(Guid sequenceId, Guid sampleId)
        {
            // Not guarded by try, so remote errors reach GetSampleInformation, which logs them and
            // returns null.
            return IsConnected ? _acqService.GetSample(string.Empty, sequenceId, sampleId) : null;
        }

        private bool IsAcquisitionServiceRunning()
        {
            try
            {
                using var sc = new ServiceController(AcquisitionServiceStrings.AcqusitionServiceName);
                // A start-pending service is polled 8 times at 250 ms, up to 2 s in total, before
                // the final state is judged.
                if (sc.Status == ServiceControllerStatus.StartPending)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        Thread.Sleep(250);
                        sc.Refresh();

                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            break;
                        }
                    }
                }

                // Paused and PausePending count as running, so a paused service still allows a
                // connect attempt; every exception below means "not running".
                return sc.Status == ServiceControllerStatus.Running ||
                       sc.Status == ServiceControllerStatus.Paused ||
                       sc.Status == ServiceControllerStatus.PausePending;
            }
            catch (ArgumentException ex)
            {
                _logger?.LogError(ex, "[AcquisitionManager.GetAcquisitionServiceState] ArgumentException");
                return false;
            }
            catch (Win32Exception ex)
            {
                _logger?.LogError(ex, "[AcquisitionManager.GetAcquisitionServiceState] Win32Exception");
                return false;
            }
            catch (InvalidOperationException ex)
            {
                _logger?.LogError(ex, "[AcquisitionManager.GetAcquisitionServiceState] InvalidOperationException");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[AcquisitionManager.GetAcquisitionServiceState] Exception");
                return false;
            }
        }

        /// <summary>
        /// Gets the information about the current state of the acquisition.
        /// </summary>
        /// <returns>Returns the information about the current state of the acquisition.</returns>
        private RunStateInfo GetRunStateInfo(string instrumentName)
        {
            // Never calls the service while disconnected; it builds a NotRunning state with an
            // explanatory alias instead.
            return IsConnected
                ? _acqService.GetRunStateInfo(instrumentName)
                : new RunStateInfo(RunState.NotRunning, "Not able to connect to Acquisition Service");
        }

        #region Gateshead

        /// <summary>
        /// Submit the sequence to the Foundation Acquisition Service
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="experiment">The experiment to submit.</param>
        /// <param name="error">The error message, if any.</param>
        private bool SubmitGatesheadSequence(string jobId, IExperiment experiment, out string error)
        {
            // Gateshead submissions use the same sequence layout as standard ones.
            return SubmitStandardSequence(jobId, experiment, out error);
        }

        #endregion Gateshead

        /// <summary>
        /// Submit the sequence to the Foundation Acquisition Service
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="experiment">The experiment to submit.</param>
        /// <param name="error">The error message, if any.</param>
        private bool SubmitStandardSequence(string jobId, IExperiment experiment, out string error)
        {
            // The connect starts first and runs while the sequence is built; its Result is read
            // only just before submitting.
            var connectTask = ConnectToAcquisitionService(_wait2Minutes);

            error = string.Empty;

            var settings = experiment.Settings as AcquisitionSettings;
            // The audit data is assumed to be Cfr21AuditData; if the cast gives null, the property
            // reads below throw, and SubmitSequence turns that into an error message.
            var cfr21Data = experiment.AuditData as Cfr21AuditData;
            CfrAuditData cfrAuditData = new CfrAuditData(
                cfr21Data.LogOnName,
                cfr21Data.FullName,
                cfr21Data.WorkstationName,
                cfr21Data.ClientApplicationName,
                cfr21Data.DataSetName,
                cfr21Data.Comment);

            // The selected configuration index goes into the acquisition parameters, while the
            // submit call targets _activeNamedInstrumentConfiguration by name.
            var config = settings.NamedInstConfgSelectedIndex;
            AcquisitionParameters acqParams = new AcquisitionParameters(settings.UserName, isDryRun: false,
                settings.SystemPowerScheme.ToDeviceOperatingMode(),
                settings.AcquisitionDevices, config,
                experiment.SelectedTrayName, experiment.UserLabel)
            {
                OriginalSequenceFileName = Path.Combine(experiment.StorageFolder, experiment.ExperimentName),
                PreAcquisitionProgram = new Program(settings.PreAcquisitionProgram, settings.PreAcquisitionSynchronous),
                PostAcquisitionProgram =
                    new Program(settings.PostAcquisitionProgram, settings.PostAcquisitionSynchronous),
                FinalDestinationFolder = string.Empty,
            };

            // Samples are ordered as optional startup method, then injections, then optional
            // shutdown method.
            AcquisitionSampleCollection acqSampleCollection = new AcquisitionSampleCollection();
            IList<Injection> injections = experiment.Injections;
            var rowNumber = settings.StartRowNumber;

            // The startup method gets 20 blank UserText slots filled from the first injection; if
            // that injection has more than 20 entries, CopyTo throws.
            if (!String.IsNullOrWhiteSpace(experiment.Settings.StartupInstrumentMethod))
            {
                var acqInjection =
                    new AcquisitionSample(settings.StartupInstrumentMethod)
                    {
                        Id = Guid.NewGuid(),
                        IsStartUpMethod = true,
                        Comment = "Startup Method",
                        Path = experiment.StorageFolder,
                        UserText = Enumerable.Repeat(string.Empty, 20).ToArray(),
                    };
                if (injections?.Count > 0)
                {
                    injections[0].UserText.CopyTo(acqInjection.UserText, 0);
                    // ReInjectData is attached to the startup sample only when injections exist,
                    // while the shutdown sample below always gets it.
                    acqInjection.AddCapabilityData(new ReInjectData());
                }

                acqSampleCollection.Add(acqInjection);
            }

            // Rows are numbered from StartRowNumber upward: a start of 5 with three injections
            // gives rows 5, 6 and 7; the method samples get no row number.
            foreach (var injection in injections)
            {
                acqSampleCollection.Add(new AcquisitionSample(injection.ToSample(rowNumber++)));
            }

            if (!String.IsNullOrWhiteSpace(experiment.Settings.ShutdownInstrumentMethod))
            {
                var acqInjection = new AcquisitionSample(settings.ShutdownInstrumentMethod)
                {
                    Id = Guid.NewGuid(),
                    IsShutDownMethod = true,
                    Comment = "Shutdown Method",
                    Path = experiment.StorageFolder,
                    UserText = Enumerable.Repeat(string.Empty, 20).ToArray(),
                };
                // The shutdown method copies UserText from the last injection, mirroring how the
                // startup method uses the first.
                if (injections.Count > 0)
                {
                    injections[injections.Count - 1].UserText.CopyTo(acqInjection.UserText, 0);
                }
                acqInjection.AddCapabilityData(new ReInjectData());

                acqSampleCollection.Add(acqInjection);
            }

            // This metadata is serialized into SequencePrivateMetadataJson and parsed back by
            // GetSequenceInfo; it flags a workflow, non-AcquireX submission.
            var otherSubmitSequenceData = new OtherSubmitSequenceData
            {
                StartSequenceRowNumber = settings.StartRowNumber,
                EndSequenceRowNumber = settings.EndRowNumber,
                QualitativeProcess = settings.UseQualitativeProcess,
                QuantitativeProcess = settings.UseQuantitativeProcess,
                Reports = settings.GenerateReports,
                Programs = settings.UsePrograms,
                QuantitativeSummary = settings.UseQuantitativeSummaryProcess,
                IsUsedWorkflow = true,
                ExperimentJobId = jobId,
                IsAcquireXSubmission = false,
            };

            // Test the serialize and deserialize to make sure it works early rather than during sequence download.
            var myJsonString = otherSubmitSequenceData.Serialize();
            // The round trip is run only so that a serialization failure throws here, before
            // submission; the deserialized copy is discarded.
            var otherSubmitSequenceData2 = new OtherSubmitSequenceData();
            otherSubmitSequenceData2.Deserialize(myJsonString);

            // jobId must parse as a GUID; otherwise the constructor throws FormatException, which
            // SubmitSequence reports as the error.
            AcquisitionSequence acqSequence = new AcquisitionSequence(new Guid(jobId), experiment.ExperimentName,
                acqSampleCollection, acqParams)
            {
                ApplicationName = cfr21Data.ClientApplicationName,
                BracketType = experiment.Bracket
                ,
                SequencePrivateMetadataJson = otherSubmitSequenceData.Serialize()
            };

            // Blocks until the connect started at the top finishes, which is bounded by the
            // two-minute timeout.
            if (!connectTask.Result)
            {
                error = ErrorStrings.AcqServiceNotAvailable;
                _logger?.LogError("[AcquisitionManager.SubmitSequence] Error acquisition service is not running");
                return false;
            }
            else
            {
                // Submitted to the active configuration with the experiment priority and
                // bracketing generation turned off; the service's return value is passed straight
                // through.
                return _acqService.SubmitSequence(
                    _activeNamedInstrumentConfiguration,
                    acqSequence,
                    settings.Priority,
                    shouldGenerateBracketing: false,
                    cfrAuditData);
            }
        }

        /// <summary>
        /// Submit the AcquireX sequence to the Foundation Acquisition Service.
        /// The startup method is submitted first and the shutdown method after the injections.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="experiment">The experiment to submit.</param>
        /// <param name="error">The error message, if any.</param>
        private bool SubmitAcquireXSequence(string jobId, IExperiment experiment, out string error)
        {
            // Same structure as the standard path, but with empty pre/post programs, processing
            // flags off, and an optional hidden copy of the last injection.
            var connectTask = ConnectToAcquisitionService(_wait2Minutes);

            error = string.Empty;
            var settings = experiment.Settings as AcquisitionSettings;
            var cfr21Data = experiment.AuditData as Cfr21AuditData;
            CfrAuditData cfrAuditData = new CfrAuditData(
                cfr21Data.LogOnName,
                cfr21Data.FullName,
                cfr21Data.WorkstationName,
                cfr21Data.ClientApplicationName,
                cfr21Data.DataSetName,
                cfr21Data.Comment);

            var config = settings.NamedInstConfgSelectedIndex;
            // The original file name is the experiment path plus the experiment name with an
            // ".sld" extension.
            AcquisitionParameters acqParams = new AcquisitionParameters(settings.UserName, isDryRun: false,
                settings.SystemPowerScheme.ToDeviceOperatingMode(),
                settings.AcquisitionDevices, config,
                experiment.SelectedTrayName, experiment.UserLabel)
            {
                OriginalSequenceFileName = Path.Combine(experiment.ExperimentPath, experiment.ExperimentName + ".sld"),
                PreAcquisitionProgram = new Program(string.Empty, true),
                PostAcquisitionProgram = new Program(string.Empty, true),
                FinalDestinationFolder = string.Empty,
            };

            var startupMethodExists = !string.IsNullOrWhiteSpace(experiment.Settings.StartupInstrumentMethod);
            var shutdownMethodExists = !string.IsNullOrWhiteSpace(experiment.Settings.ShutdownInstrumentMethod);

            AcquisitionSampleCollection acqSampleCollection = new AcquisitionSampleCollection();
            IList<Injection> injections = experiment.Injections;
            var rowNumber = settings.StartRowNumber;

            if (startupMethodExists)
            {
                // The object initializer writes into the existing UserText array at
                // CapabilityDataIndex, storing serialized ReInjectData; nothing from the
                // injections is copied here.
                var acqInjection =
                    new AcquisitionSample(settings.StartupInstrumentMethod)
                    {
                        Id = Guid.NewGuid(),
                        IsStartUpMethod = true,
                        Comment = "Startup Method",
                        Path = experiment.ExperimentPath,
                        UserText =
                        {
                            [CapabilityDataIndex] = Thermo.Xcalibur.Common.Models.Extensions.CapabilityInternalHelpers.GetNewSampleExtensionInfoJson(new ReInjectData()),
                        },
                    };

                acqSampleCollection.Add(acqInjection);
            }

            // Tracks the final injection, both for the hidden AcquireX sample and to detect a
            // sequence with no injections.
            Injection lastInjection = null;
            foreach (var injection in injections)
            {
                acqSampleCollection.Add(new AcquisitionSample(injection.ConvertSample(rowNumber++, isReinjected: false, isHiddenInjection: false)));
                lastInjection = injection;
            }

            if (shutdownMethodExists)
            {
                var acqInjection = new AcquisitionSample(settings.ShutdownInstrumentMethod)
                {
                    Id = Guid.NewGuid(),
                    IsShutDownMethod = true,
                    Comment = "Shutdown Method",
                    Path = experiment.ExperimentPath,
                    UserText =
                    {
                        [CapabilityDataIndex] = Thermo.Xcalibur.Common.Models.Extensions.CapabilityInternalHelpers.GetNewSampleExtensionInfoJson(new ReInjectData()),
                    },
                };

                acqSampleCollection.Add(acqInjection);
            }

            // The hidden copy goes after the shutdown method at rowNumber + 1: starting at row 1
            // with three injections gives rows 1 to 3, rowNumber ends at 4, and the hidden sample
            // gets row 5.
            if (settings.IsAcquireXSubmission && lastInjection is object)
            {
                acqSampleCollection.Add(new AcquisitionSample(lastInjection.ConvertSample(rowNumber + 1, isReinjected: false, isHiddenInjection: true)));
            }

            var privateMetaData = new OtherSubmitSequenceData
            {
                StartSequenceRowNumber = settings.StartRowNumber,
                EndSequenceRowNumber = settings.EndRowNumber,
                IsAcquireXSubmission = settings.IsAcquireXSubmission,
                ExperimentJobId = jobId,
                IsUsedWorkflow = true,
                QualitativeProcess = false,
                QuantitativeProcess = false,
                Reports = false,
                Programs = false,
                QuantitativeSummary = false,
            };
            // With only startup or shutdown methods and no injections, the sequence starts when
            // ready and is no longer flagged as AcquireX or workflow.
            if (lastInjection is null && (startupMethodExists || shutdownMethodExists))
            {
                acqParams.ShouldStartWhenReady = true;
                privateMetaData.IsAcquireXSubmission = false;
                privateMetaData.IsUsedWorkflow = false;
            }

            // Test the serialize and deserialize to make sure it works early rather than during sequence download.
            var myJsonString = privateMetaData.Serialize();
            var otherSubmitSequenceData2 = new OtherSubmitSequenceData();
            otherSubmitSequenceData2.Deserialize(myJsonString);

            AcquisitionSequence acqSequence = new AcquisitionSequence(new Guid(jobId), experiment.ExperimentName,
                acqSampleCollection, acqParams)
            {
                ApplicationName = cfr21Data.ClientApplicationName,
                BracketType = experiment.Bracket
                ,
                SequencePrivateMetadataJson = privateMetaData.Serialize()
            };

            // Waits for the early connect; if it failed, nothing is submitted and the generic
            // unavailable error is returned.
            if (!connectTask.Result)
            {
                error = ErrorStrings.AcqServiceNotAvailable;
                _logger?.LogError("[AcquisitionManager.SubmitSequence] Error acquisition service is not running");
                return false;
            }
            else
            {
                return _acqService.SubmitSequence(
                    _activeNamedInstrumentConfiguration,
                    acqSequence,
                    settings.Priority,
                    shouldGenerateBracketing: false,
                    cfrAuditData);
            }
        }

        /// <summary>
        /// Gets all available device statuses from the Foundation Acquisition Service.
        /// </summary>
        /// <param name="instrumentName">
        /// The instrument to get the device statuses from. If an empty string, the default instrument is used.
        /// </param>
        /// <returns>Returns all available device statuses from the acquisition service.</returns>
        private DeviceStatusInfo[] GetAllDevicesStatusInformation(string instrumentName)
      => _lastDeviceStatusInfo = (IsConnected && _numOfConfiguredDevices > 0)
            ? _getAllDevicesStatusInformationRetryPolicy.Execute(() => _acqService.GetDeviceStatus(instrumentName))
            : new DeviceStatusInfo[0];

        /// <summary>
        /// Counts the subkeys under the configured-devices key; a missing key or any exception
        /// gives 0, which makes all device status queries return empty arrays for this connection.
        /// </summary>
        private int GetCurrentConfigDevices()
        {
            try
            {
                using RegistryKey rk = Registry.LocalMachine.OpenSubKey(RegTopLevelCurrentConfigDevicesKey);
                return rk?.SubKeyCount ?? 0;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex.ToMessageAndCompleteStacktrace());
                return 0;
            }
        }
    }
} // namespace Thermo.Xcalibur.Service.Module.Acquisition
