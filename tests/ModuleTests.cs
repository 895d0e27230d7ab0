/*
 * Checks that the module registers the controller matching the SimulationType setting, and that
 * the two simulation controllers play a submitted experiment. For the default case the acquisition
 * service is started and the real AcquisitionController is expected. For each simulation type a
 * fresh application domain is created with its own temporary configuration file. SimulationDomain
 * derives from MarshalByRefObject, so the test calls into that domain through a proxy and gets
 * back only strings.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Microsoft.Extensions.Logging.Abstractions;
using Thermo.Xcalibur.Service.Contracts;
using Thermo.Xcalibur.Service.Contracts.Acquisition;
using Xunit;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Tests
{
    /// <summary>
    /// Builds a container that loads the module in an application domain whose configuration file sets
    /// SimulationType: Mono does not reload appSettings after a save.
    /// </summary>
    public sealed class SimulationDomain : MarshalByRefObject
    {
        /// <summary>
        /// The container lives inside the other domain, so BuildContainer must run before
        /// Controller or Play is used.
        /// </summary>
        private IContainer _container;

        public static SimulationDomain Create(string simulationType)
        {
            // Each simulation type has its own file in the temporary folder, and it is rewritten
            // on every call.
            var configFile = Path.Combine(Path.GetTempPath(), $"SimulationType.{simulationType}.config");
            File.WriteAllText(configFile, $"<configuration><appSettings><add key=\"SimulationType\" value=\"{simulationType}\" /></appSettings></configuration>");
            // The new domain shares the test's base directory, so it loads the same assemblies.
            var domain = AppDomain.CreateDomain(simulationType, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            // The instance is created inside the new domain, and the caller holds a proxy to it.
            return (SimulationDomain)domain.CreateInstanceAndUnwrap(typeof(SimulationDomain).Assembly.FullName, typeof(SimulationDomain).FullName);
        }

        public IAcquisitionController Controller => _container.Resolve<IAcquisitionController>();

        public string BuildContainer()
        {
            var builder = new ContainerBuilder();
            // Only IGlobalLogger is registered here, and no acquisition service is started for
            // these controllers.
            builder.RegisterInstance(new Host()).As<IGlobalLogger>();
            builder.RegisterInstance<Microsoft.Extensions.Logging.ILoggerFactory>(NullLoggerFactory.Instance);
            builder.RegisterModule(new Module());
            _container = builder.Build();
            // The controller's type name is returned as a string so that the result crosses the
            // domain boundary.
            return Controller.GetType().Name;
        }

        /// <summary>
        /// Submits an experiment of two injections and returns the events of the stream through the last one named,
        /// each with the index of its injection where it names one.
        /// </summary>
        public string[] Play(string lastEvent, int timeoutSeconds)
        {
            var experiment = Experiment.With("m1", "m2");
            var events = new Recorder<Common.Models.Experiment.AcqEventArgs>();
            Controller.EventStream.Subscribe(events);
            Assert.True(Controller.Submit(Guid.NewGuid().ToString(), experiment, out _));
            events.WaitFor<Common.Models.Experiment.AcqEventArgs>(e => e.EventName == lastEvent, timeoutSeconds);
            // Events that carry injection data are tagged with that injection's index, found by
            // matching ids. All other events stay as bare names.
            return events.Items.Select(e => e.EventArgs is Common.Models.Experiment.AcqInjectionEventArgs injection
                ? $"{e.EventName}:{experiment.Injections.IndexOf(experiment.Injections.First(i => i.Id == injection.InjectionId))}"
                : e.EventName).ToArray();
        }
    }

    public class ModuleTests
    {
        [Fact]
        public void Module_RegistersTheControllerThatSimulationTypePicks()
        {
            ModuleContainer.StartService();
            using (var module = ModuleContainer.Build())
            {
                Assert.IsType<AcquisitionController>(module.Controller);
                Assert.Same(module.Controller, module.Resolve<IAcquisitionController>());
            }

            // Each Create call makes a new domain, so the two simulation types do not share
            // configuration.
            Assert.Equal("SimHappyAcquisitionController", SimulationDomain.Create("SimHappy").BuildContainer());
            Assert.Equal("SimErrorAcquisitionController", SimulationDomain.Create("SimError").BuildContainer());
        }

        [Fact]
        public void SimHappy_PlaysTheSubmittedExperiment()
        {
            var simulation = SimulationDomain.Create("SimHappy");
            simulation.BuildContainer();
            var expected = new[] { "SequenceStart", "SampleAcquire", "SampleComplete", "SampleAcquire", "SampleComplete", "SequenceComplete" };
            // Both injections are acquired and completed in order before the sequence completes.
            Assert.Equal(expected, simulation.Play("SequenceComplete", 30));
        }

        [Fact]
        public void SimError_ReportsASampleErrorForTheFirstInjection()
        {
            var simulation = SimulationDomain.Create("SimError");
            simulation.BuildContainer();
            // Under SimError the first injection, at index 0, ends in SampleError and no
            // SampleComplete follows.
            Assert.Equal(new[] { "SequenceStart", "SampleAcquire", "SampleError:0" }, simulation.Play("SampleError", 40));
        }
    }
}
