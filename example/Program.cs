// The example: plays the part of the Xcalibur service that loads the module, and no more. It starts the Foundation
// stand-in with the instrument and devices of its configuration file, registers the host's services in their plainest
// form, loads the module, submits the experiment of the JSON file named on its command line, resumes on SequenceStart
// as the experiment module does, and prints each event of the controller's stream.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Events;
using Thermo.Xcalibur.Service.Contracts;
using Thermo.Xcalibur.Service.Contracts.Acquisition;
using Thermo.Xcalibur.Service.Contracts.Auditing;
using Thermo.Xcalibur.Service.Contracts.Constants;
using ThermoFisher.Foundation.Acquisition;
using ThermoFisher.Foundation.Configuration;
using ThermoFisher.Foundation.Data;
using TNGVIExtDataContracts;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Example
{
    /// <summary>
    /// An experiment as read from its JSON file.
    /// </summary>
    internal sealed class Experiment : IExperiment
    {
        public IList<Injection> Injections { get; set; } = new List<Injection>();

        public AcquisitionSettings Settings { get; set; } = new AcquisitionSettings();

        public Cfr21AuditData AuditData { get; set; } = new Cfr21AuditData();

        public string ExperimentName { get; set; }

        public string StorageFolder { get; set; }

        public string ExperimentPath { get; set; }

        public string SelectedTrayName { get; set; }

        /// <summary>
        /// Twenty empty labels are set in advance, so an experiment whose JSON omits UserLabel
        /// still carries twenty labels.
        /// </summary>
        public string[] UserLabel { get; set; } = Enumerable.Repeat(string.Empty, 20).ToArray();

        public BracketType Bracket { get; set; }
    }

    /// <summary>
    /// The host's services: they print what they receive.
    /// </summary>
    internal sealed class ConsoleHost : IGlobalLogger, IExperimentRunMonitor, IAuditTrailManager, IDetectorDataInfo
    {
        private readonly ILogger _logger;

        public ConsoleHost(ILogger logger)
        {
            _logger = logger;
        }

        public ILogger GetLogger() => _logger;

        public void RaiseEvent(ExperimentEventArgsBase experimentEvent)
        {
            // Arms are tried in order. The injection arm covers both
            // InjectionAcquireStartEventArgs and InjectionAcquireEndEventArgs, and any other event
            // prints only its type name. Line breaks in the instrument message become " | " so
            // each event stays on one console line.
            var text = experimentEvent switch
            {
                ExperimentAcqRunEventNotifyEventArgs runEvent => $"run event {runEvent.AcqRunEvent} {runEvent.InstrumentMessageString?.Replace("\r\n", " | ")}",
                ExperimentAcqRunStateChangedEventArgs runState => $"run state {runState.AcqRunState} \"{runState.AcqRunStateAlias}\"",
                ExperimentInjectionEventArgsBase injection => $"{injection.GetType().Name} {injection.InjectionId}",
                _ => experimentEvent.GetType().Name,
            };
            Console.WriteLine($"    run monitor: {text}");
        }

        /// <summary>
        /// Only Item1 of each record is printed; the other two strings are dropped.
        /// </summary>
        public void LogEventRecordsAndCommit(List<Tuple<string, string, string>> records) => records.ForEach(r => Console.WriteLine($"    audit trail: {r.Item1}"));

        /// <summary>
        /// The handler is not stored, so this host never raises a request to it.
        /// </summary>
        public void SubscribeGhCardLocationForMethodValidationRequest(Action<object, DateTime> handler)
        {
        }

        public void SubscribeGhCurrentCardRequest(Action<object, DateTime> handler)
        {
        }

        /// <summary>
        /// The recipients list is ignored; only the card location and error id are printed.
        /// </summary>
        public void RaiseGhCardLocationForMethodValidationResponse(GHCardLocationForMethodValidationResponse response, List<RecipientType> recipients) =>
            Console.WriteLine($"    detector data: card location {response.Location} {response.ErrorID}");

        public void RaiseGhCurrentCardResponse(GHCurrentCardResponse response, List<RecipientType> recipients) =>
            Console.WriteLine($"    detector data: current card {response.Location} {response.ErrorID}");

        public void RaiseNominalFlowGradientRequest(int timeoutSeconds) => Console.WriteLine("    detector data: nominal flow gradient request");
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one argument, the experiment's JSON path, is accepted.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Example.exe <experiment.json>");
                return 1;
            }

            Experiment experiment;
            try
            {
                // DeserializeObject yields null for a file holding only "null" or whitespace; the
                // null is turned into an InvalidDataException so the catch below reports it like
                // any other unreadable file. Exceptions of other types are not caught and leave
                // Main.
                experiment = JsonConvert.DeserializeObject<Experiment>(File.ReadAllText(args[0])) ?? throw new InvalidDataException("the file is empty");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is InvalidDataException)
            {
                Console.Error.WriteLine($"Cannot read the experiment {args[0]}: {ex.Message}");
                return 1;
            }

            var settings = ConfigurationManager.AppSettings;
            // The setting has the form "A:X;B:Y", which gives the map {A: X, B: Y}, where X and Y
            // must be DeviceType member names. An unknown type name makes Enum.Parse throw, a
            // repeated device name makes ToDictionary throw, and a missing setting makes Split
            // throw on null.
            var devices = settings["Devices"].Split(';').Select(device => device.Split(':'))
                .ToDictionary(device => device[0], device => (DeviceType)Enum.Parse(typeof(DeviceType), device[1]));
            AcquisitionService.Start(settings["InstrumentName"], devices);

            // The exit code stays 1 unless SequenceComplete is the first ending event to arrive.
            var exitCode = 1;
            using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Warning));
            var builder = new ContainerBuilder();
            builder.RegisterInstance(loggerFactory).As<ILoggerFactory>();
            // One instance is registered under four interfaces, so each of them resolves to the
            // same object.
            builder.RegisterInstance(new ConsoleHost(loggerFactory.CreateLogger("Xcalibur")))
                .As<IGlobalLogger>().As<IExperimentRunMonitor>().As<IAuditTrailManager>().As<IDetectorDataInfo>();
            builder.RegisterModule(new Module());
            using (var container = builder.Build())
            {
                var controller = container.Resolve<IAcquisitionController>();
                // Carries the end of the run from the thread that delivers events to Main's wait
                // below.
                var ended = new ManualResetEventSlim();
                controller.EventStream.Subscribe(e =>
                {
                    // The injection data may be the event itself or its EventArgs. When neither
                    // holds it, injectionEvent is null, the Id comparison is false for every
                    // injection, and only the event name is printed.
                    var injectionEvent = e as AcqInjectionEventArgs ?? e.EventArgs as AcqInjectionEventArgs;
                    var injection = experiment.Injections.FirstOrDefault(i => i.Id == injectionEvent?.InjectionId);
                    // The event name is left-aligned in 28 columns.
                    Console.WriteLine($"{e.EventName,-28} {injection?.InjectionName} {injectionEvent?.ErrorMessage}");
                    if (e.EventName == "SequenceStart")
                    {
                        // Resume is called inside the subscriber, on the thread that delivered
                        // SequenceStart.
                        controller.Resume();
                    }
                    else if ((e.EventName == "SequenceComplete" || e.EventName == "SampleError") && !ended.IsSet)
                    {
                        // The IsSet check lets only the first of SequenceComplete or SampleError
                        // decide the code. A later SampleError cannot turn a completed run's 0
                        // into 1.
                        exitCode = e.EventName == "SequenceComplete" ? 0 : 1;
                        ended.Set();
                    }
                });

                // Each run submits under a fresh GUID as its job id. When Submit fails, its error
                // is printed and the exit code stays 1.
                if (!controller.Submit(Guid.NewGuid().ToString(), experiment, out var error))
                {
                    Console.Error.WriteLine(error);
                }
                else if (!ended.Wait(TimeSpan.FromMinutes(2)))
                {
                    // After a timeout the exit code is still 1.
                    Console.Error.WriteLine("The experiment did not end within 2 minutes.");
                }
            }

            // Environment.Exit below ends the process even while the simulations' timer threads
            // still run.
            AcquisitionService.Stop();

            // Ends the process without waiting for the simulations' timer threads.
            Environment.Exit(exitCode);
            return exitCode;
        }
    }
}
