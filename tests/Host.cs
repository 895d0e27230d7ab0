/*
 * Provides the doubles and helpers the acquisition tests share. Host implements the service
 * interfaces the module resolves and records what it receives. Recorder stores items under a lock
 * and lets a test block until a matching one arrives. Experiment builds IExperiment values with
 * numbered injections. ModuleContainer registers a Host and the module in Autofac, resolves the
 * controller, and routes its event stream, sequence data and system monitor into recorders. Test
 * parallelization is disabled because AcquisitionService is started and stopped through static
 * calls that every test shares.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Events;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Events;
using Thermo.Xcalibur.Common.Models.SequenceData;
using Thermo.Xcalibur.Service.Contracts;
using Thermo.Xcalibur.Service.Contracts.Acquisition;
using Thermo.Xcalibur.Service.Contracts.Auditing;
using Thermo.Xcalibur.Service.Contracts.Constants;
using Thermo.Xcalibur.Service.Utilities;
using ThermoFisher.Foundation.Acquisition;
using ThermoFisher.Foundation.Configuration;
using ThermoFisher.Foundation.Data;
using TNGVIExtDataContracts;
using Newtonsoft.Json;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Thermo.Xcalibur.Service.Module.Acquisition.Tests
{
    /// <summary>
    /// What the Xcalibur service hands to the module, in its plainest form: it keeps what it receives.
    /// </summary>
    internal sealed class Host : IGlobalLogger, IExperimentRunMonitor, IAuditTrailManager, IDetectorDataInfo
    {
        /// <summary>
        /// Each RaiseEvent from the module lands here, and tests wait on it for run events and run
        /// states.
        /// </summary>
        public readonly Recorder<ExperimentEventArgsBase> RunMonitor = new Recorder<ExperimentEventArgsBase>();
        public readonly Recorder<object> Responses = new Recorder<object>();
        /// <summary>
        /// Audit batches are queued in the order the module commits them.
        /// </summary>
        public readonly ConcurrentQueue<List<Tuple<string, string, string>>> AuditRecords = new ConcurrentQueue<List<Tuple<string, string, string>>>();
        /// <summary>
        /// This is a public field so Interlocked can take it by ref, since requests may come from
        /// other threads.
        /// </summary>
        public int NominalFlowGradientRequests;
        /// <summary>
        /// Only the last subscribed handler is kept, because a later subscription replaces it.
        /// </summary>
        public Action<object, DateTime> CardLocationRequest;
        public Action<object, DateTime> CurrentCardRequest;

        /// <summary>
        /// Log output is discarded.
        /// </summary>
        public ILogger GetLogger() => NullLogger.Instance;

        public void RaiseEvent(ExperimentEventArgsBase experimentEvent) => RunMonitor.Add(experimentEvent);

        public void LogEventRecordsAndCommit(List<Tuple<string, string, string>> records) => AuditRecords.Enqueue(records);

        public void SubscribeGhCardLocationForMethodValidationRequest(Action<object, DateTime> handler) => CardLocationRequest = handler;

        public void SubscribeGhCurrentCardRequest(Action<object, DateTime> handler) => CurrentCardRequest = handler;

        /// <summary>
        /// Responses are recorded whatever the recipient list is.
        /// </summary>
        public void RaiseGhCardLocationForMethodValidationResponse(GHCardLocationForMethodValidationResponse response, List<RecipientType> recipients) => Responses.Add(response);

        public void RaiseGhCurrentCardResponse(GHCurrentCardResponse response, List<RecipientType> recipients) => Responses.Add(response);

        public void RaiseNominalFlowGradientRequest(int timeoutSeconds) => Interlocked.Increment(ref NominalFlowGradientRequests);
    }

    /// <summary>
    /// Keeps the items it is given and waits for one.
    /// </summary>
    internal sealed class Recorder<T> : IObserver<T>
    {
        /// <summary>
        /// The list is both the store and the monitor object that Add and WaitFor lock and signal
        /// on.
        /// </summary>
        private readonly List<T> _items = new List<T>();

        public T[] Items
        {
            get
            {
                lock (_items)
                {
                    // A copy is taken under the lock, so callers can enumerate it while other
                    // threads keep adding.
                    return _items.ToArray();
                }
            }
        }

        public void Add(T item)
        {
            lock (_items)
            {
                _items.Add(item);
                // PulseAll wakes every blocked WaitFor, so each one rechecks its own predicate
                // against the new item.
                Monitor.PulseAll(_items);
            }
        }

        /// <summary>
        /// Waits for an item that matches; fails after the timeout.
        /// </summary>
        public TItem WaitFor<TItem>(Func<TItem, bool> match = null, int timeoutSeconds = 20) where TItem : T
        {
            // The deadline is fixed once, so repeated wake-ups do not extend the total wait.
            var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            lock (_items)
            {
                while (true)
                {
                    // A null match accepts any item of TItem. The search starts from the first
                    // item, so an event recorded before the call still counts and a test may wait
                    // after the fact.
                    var found = _items.OfType<TItem>().FirstOrDefault(i => match?.Invoke(i) ?? true);
                    if (found is not null)
                    {
                        return found;
                    }

                    var left = end - DateTime.UtcNow;
                    // Once the deadline has passed, the test fails with the list of everything
                    // recorded so far.
                    Assert.True(left > TimeSpan.Zero, $"no {typeof(TItem).Name} came; had: {string.Join(", ", _items)}");
                    // Monitor.Wait releases the lock until a pulse or the remaining time runs out.
                    // After a timeout the loop comes back to the assertion above and fails there.
                    Monitor.Wait(_items, left);
                }
            }
        }

        public void OnNext(T value) => Add(value);

        /// <summary>
        /// Errors and completion are ignored, and the items already recorded stay available.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }

    /// <summary>
    /// An experiment as the experiment module submits it.
    /// </summary>
    internal sealed class Experiment : IExperiment
    {
        public IList<Injection> Injections { get; set; } = new List<Injection>();

        public AcquisitionSettings Settings { get; set; } = new AcquisitionSettings { UserName = "tester" };

        public Cfr21AuditData AuditData { get; set; } = new Cfr21AuditData { ClientApplicationName = "Xcalibur" };

        public string ExperimentName { get; set; } = "Experiment";

        public string StorageFolder { get; set; } = "/data";

        public string ExperimentPath { get; set; } = "/data";

        public string SelectedTrayName { get; set; } = "Tray";

        /// <summary>
        /// There are twenty empty labels, and index 19 is the one WithCapability and
        /// GetSubmittedExperimentType use.
        /// </summary>
        public string[] UserLabel { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();

        public BracketType Bracket { get; set; }

        /// <summary>
        /// Sets the capability information of user label 19.
        /// </summary>
        public Experiment WithCapability(CapabilityTypes type, BaseCapabilityInfo capability)
        {
            // TypeNameSettings writes the capability's concrete type name, which is what lets an
            // unknown capability class fail when the label is read back.
            UserLabel[19] = JsonConvert.SerializeObject(new SequenceExtensionInfo { Capabilities = { [type] = capability } }, CapabilitiesManager.TypeNameSettings);
            // The AcquireX flag is set together with the label and cleared for any other
            // capability type.
            Settings.IsAcquireXSubmission = type == CapabilityTypes.AcquireX;
            return this;
        }

        /// <summary>
        /// An experiment of injections with the given instrument methods.
        /// </summary>
        public static Experiment With(params string[] methods) => new Experiment
        {
            Injections = methods.Select((method, i) => new Injection
            {
                InjectionName = $"Injection {i + 1}",
                SampleId = $"S{i + 1}",
                Type = "Unknown",
                RawFileNameWithoutExtension = $"raw{i + 1}",
                FullPathToInstrumentMethodFilenameWithoutExtension = method,
            }).ToList(),
        };
    }

    /// <summary>
    /// The Foundation stand-in, started as the machine runs it, and a container that loads <see cref="Module"/>.
    /// </summary>
    internal sealed class ModuleContainer : IDisposable
    {
        private readonly IContainer _container;
        /// <summary>
        /// There is one handler per event name, and a later On for the same name replaces the
        /// earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<AcqEventArgs>> _actions = new ConcurrentDictionary<string, Action<AcqEventArgs>>();

        private ModuleContainer(Host host)
        {
            var builder = new ContainerBuilder();
            // The same Host instance serves all four interfaces, so every call from the module
            // reaches one set of recorders.
            builder.RegisterInstance(host).As<IGlobalLogger>().As<IExperimentRunMonitor>().As<IAuditTrailManager>().As<IDetectorDataInfo>();
            builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
            builder.RegisterModule(new Module());
            _container = builder.Build();
            Host = host;
            Controller = _container.Resolve<IAcquisitionController>();
            // The handler runs before the event is recorded, so a test waiting for an event sees
            // it only after its handler, such as Resume, has run. Events is a property
            // initializer, so it already exists when this lambda first runs.
            Controller.EventStream.Subscribe(e =>
            {
                if (_actions.TryGetValue(e.EventName, out var action))
                {
                    action(e);
                }

                Events.Add(e);
            });
            // Sequence data and system monitor events go straight into their recorders, with no
            // handlers.
            _container.Resolve<ISubjectWrapper<SequenceDataEventArgsBase>>().Subscribe(SequenceData);
            _container.Resolve<ISubjectWrapper<DeviceSystemEventArgsBase>>().Subscribe(SystemMonitor);
        }

        public Host Host { get; }

        public IAcquisitionController Controller { get; }

        public Recorder<AcqEventArgs> Events { get; } = new Recorder<AcqEventArgs>();

        public Recorder<SequenceDataEventArgsBase> SequenceData { get; } = new Recorder<SequenceDataEventArgsBase>();

        public Recorder<DeviceSystemEventArgsBase> SystemMonitor { get; } = new Recorder<DeviceSystemEventArgsBase>();

        public T Resolve<T>() => _container.Resolve<T>();

        /// <summary>
        /// Acts on an event of the controller's stream on the thread that raises it, before it is recorded, as the
        /// experiment module does.
        /// </summary>
        public void On(string eventName, Action<AcqEventArgs> action) => _actions[eventName] = action;

        /// <summary>
        /// Submits an experiment under its job id, a new one by default, and returns the job id.
        /// </summary>
        public string Submit(IExperiment experiment, string jobId = null)
        {
            jobId ??= Guid.NewGuid().ToString();
            // The error text that Submit reports becomes the assertion message when submission
            // fails.
            Assert.True(Controller.Submit(jobId, experiment, out var error), error);
            return jobId;
        }

        /// <summary>
        /// Starts the Foundation stand-in with an instrument and two devices.
        /// </summary>
        public static void StartService(params string[] deviceNames)
        {
            // With no names given, the devices are an autosampler and SimulationMS. Every name
            // other than "Autosampler" becomes a mass spectrometer.
            var devices = (deviceNames.Length > 0 ? deviceNames : new[] { "Autosampler", "SimulationMS" })
                .ToDictionary(name => name, name => name == "Autosampler" ? DeviceType.Autosampler : DeviceType.MassSpectrometer);
            AcquisitionService.Start("Instrument", devices);
        }

        /// <summary>
        /// Each build gets a fresh Host unless one is passed in.
        /// </summary>
        public static ModuleContainer Build(Host host = null) => new ModuleContainer(host ?? new Host());

        /// <summary>
        /// Waits for an event of the controller's event stream.
        /// </summary>
        public AcqEventArgs WaitFor(string eventName, string jobId = null, int timeoutSeconds = 20) =>
            Events.WaitFor<AcqEventArgs>(e => e.EventName == eventName && (jobId is null || e.JobId == jobId), timeoutSeconds);

        /// <summary>
        /// Waits until the experiment run monitor hears of a run state of a sequence.
        /// </summary>
        public ExperimentAcqRunStateChangedEventArgs WaitForRunState(AcqusitionRunState state, string jobId) =>
            Host.RunMonitor.WaitFor<ExperimentAcqRunStateChangedEventArgs>(e => e.AcqRunState == state && e.SequenceId == new Guid(jobId));

        public void Dispose()
        {
            // The container is disposed before the service stops. Because the service is static,
            // the next test must call StartService again.
            _container.Dispose();
            AcquisitionService.Stop();
        }
    }
}
