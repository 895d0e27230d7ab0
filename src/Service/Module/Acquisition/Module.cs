/*
 * Registers the acquisition services with the Autofac container as single instances, then picks
 * the acquisition controller implementation from the SimulationType app setting. The chosen
 * controller is registered as both IAcquisitionController and IStartable on one registration, so
 * consumers and the container's start-up call share the same instance.
 */
namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    using System;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;

    using Autofac;

    using Common.Models;
    using Common.Models.DeviceSystem.Events;
    using Common.Models.Detectors.Events;
    using Common.Models.SequenceData;

    using Interfaces;

    using Service.Utilities;

    using Simulation;

    [ExcludeFromCodeCoverage]
    public class Module : Autofac.Module
    {
        private const string SimulationType = "SimulationType";
        private const string SimHappy = "SimHappy";
        private const string SimError = "SimError";

        /// <inheritdoc />
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Acquisition manager
            builder.RegisterType<AcquisitionManager>()
                .As<IAcquisitionManager>()
                .SingleInstance();

            builder.RegisterType<AcquisitionMonitorProvider>()
                .As<IAcquisitionMonitorProvider>()
                .SingleInstance();

            // There is one subject wrapper per event-argument base type. Because each is a
            // singleton, every consumer of a given type shares one wrapper.
            builder.RegisterType<SubjectWrapper<SequenceDataEventArgsBase>>()
                .As<ISubjectWrapper<SequenceDataEventArgsBase>>()
                .SingleInstance();

            builder.RegisterType<SubjectWrapper<DeviceSystemEventArgsBase>>()
                .As<ISubjectWrapper<DeviceSystemEventArgsBase>>()
                .SingleInstance();

            builder.RegisterType<SubjectWrapper<DetectorDataEventArgsBase>>()
                .As<ISubjectWrapper<DetectorDataEventArgsBase>>()
                .SingleInstance();

            // Acquisition
            var simulationType = ConfigurationManager.AppSettings[SimulationType];
            // Matching is exact and case-sensitive. "SimHappy" and "SimError" select the
            // simulators, while a missing setting (null), "simhappy" or any other value falls
            // through to the real controller.
            switch (simulationType)
            {
                case SimHappy:
                    // Writes the selected mode to the console so the active controller is visible
                    // at start-up.
                    Console.WriteLine("Running SimHappyAcquisition mode");
                    builder.RegisterType<SimHappyAcquisitionController>()
                        .As<Service.Contracts.Acquisition.IAcquisitionController>()
                        .As<IStartable>()
                        .SingleInstance();
                    break;
                case SimError:
                    Console.WriteLine("Running SimErrorAcquisition mode");
                    builder.RegisterType<SimErrorAcquisitionController>()
                        .As<Service.Contracts.Acquisition.IAcquisitionController>()
                        .As<IStartable>()
                        .SingleInstance();
                    break;
                default:
                    Console.WriteLine("Running real Acquisition mode");
                    // The IStartable registration means Autofac calls Start on this single
                    // instance once the container is built.
                    builder.RegisterType<AcquisitionController>()
                        .As<Service.Contracts.Acquisition.IAcquisitionController>()
                        .As<IStartable>()
                        .SingleInstance();
                    break;
            }
        }
    }
}
