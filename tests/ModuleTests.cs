using System;
using System.IO;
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
        private IContainer _container;

        public static SimulationDomain Create(string simulationType)
        {
            var configFile = Path.Combine(Path.GetTempPath(), $"SimulationType.{simulationType}.config");
            File.WriteAllText(configFile, $"<configuration><appSettings><add key=\"SimulationType\" value=\"{simulationType}\" /></appSettings></configuration>");
            var domain = AppDomain.CreateDomain(simulationType, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            return (SimulationDomain)domain.CreateInstanceAndUnwrap(typeof(SimulationDomain).Assembly.FullName, typeof(SimulationDomain).FullName);
        }

        public IAcquisitionController Controller => _container.Resolve<IAcquisitionController>();

        public string BuildContainer()
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(new Host()).As<IGlobalLogger>();
            builder.RegisterInstance<Microsoft.Extensions.Logging.ILoggerFactory>(NullLoggerFactory.Instance);
            builder.RegisterModule(new Module());
            _container = builder.Build();
            return Controller.GetType().Name;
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

            Assert.Equal("SimHappyAcquisitionController", SimulationDomain.Create("SimHappy").BuildContainer());
            Assert.Equal("SimErrorAcquisitionController", SimulationDomain.Create("SimError").BuildContainer());
        }
    }
}
