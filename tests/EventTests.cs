/*
 * Drives the acquisition controller end to end against the acquisition service that
 * ModuleContainer.StartService starts. Each test starts the service, builds a module and disposes
 * it, and disposal stops the service again. Assertions read the recorders for the controller's
 * event stream, the Host run monitor, sequence data and the system monitor. Handlers registered
 * with On call Resume when SequenceStart arrives, so the sequence proceeds before the test waits
 * for later events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Constants;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Events;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Thermo.Xcalibur.Common.Models.Experiment.Events;
using Thermo.Xcalibur.Common.Models.SequenceData.Events;
using Thermo.Xcalibur.Service.Module.Acquisition.Interfaces;
using ThermoFisher.Foundation.Acquisition;
using Xunit;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Tests
{
    public class EventTests
    {
        [Fact]
        public void Devices_AreListedSetAndWatched()
        {
            ModuleContainer.StartService();
            // Disposing this module stops the service, so the second block has to start it again
            // with its own device list.
            using (var module = ModuleContainer.Build())
            {
                var controller = module.Controller;
                var service = AcquisitionService.GetServer("localhost");
                Assert.Equal(new[] { "Standby", "Standby" }, controller.GetAllDevicesStatus(string.Empty).Select(d => d.Status));
                var instrument = controller.GetSystemInformation().Instruments.Single();
                Assert.Equal("Instrument", instrument.Name);
                // Device order follows the order of the names given to StartService.
                Assert.Equal(new[] { "Autosampler", "SimulationMS" }, instrument.Devices.Select(d => d.Name));
                Assert.True(instrument.Devices[0].IsAutosampler);
                Assert.True(controller.IsMsSimulatorConfigured());

                // The returned task is awaited so the service state has changed before it is read.
                // The matching system monitor event may arrive later, so it is waited for rather
                // than read at once.
                controller.SetDeviceOperatingMode("SimulationMS", DeviceOperatingModeEnum.Offline).Wait();
                Assert.Equal(DeviceStatus.Off, service.GetDeviceStatus(string.Empty)[1].Status);
                module.SystemMonitor.WaitFor<DeviceStatusChangedEventArgs>(e => e.DeviceStatus.Name == "SimulationMS" && e.DeviceStatus.Status == "Off");
                controller.SetAllDevicesOperationMode(DeviceOperatingModeEnum.Online).Wait();
                Assert.All(service.GetDeviceStatus(string.Empty), d => Assert.Equal(DeviceStatus.StandBy, d.Status));

                var manager = module.Resolve<IAcquisitionManager>();
                // With no device in error the message is empty. After SimulationMS is set to
                // Error, the message names that device.
                Assert.Equal(string.Empty, manager.GetDeviceErrorMessage().Result);
                AcquisitionService.SetDeviceStatus("SimulationMS", DeviceStatus.Error);
                Assert.Contains("SimulationMS", manager.GetDeviceErrorMessage().Result);
            }

            // Here the mass spectrometer is named Orbitrap instead of SimulationMS, and the
            // simulator is no longer reported as configured.
            ModuleContainer.StartService("Autosampler", "Orbitrap");
            using (var module = ModuleContainer.Build())
            {
                Assert.False(module.Controller.IsMsSimulatorConfigured());
            }
        }

        [Fact]
        public void PlayedSequence_ReachesTheEventStreamAndTheMonitors()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            // Two injections plus a startup and a shutdown method give four runs in the order
            // method, sample, sample, method.
            var experiment = Experiment.With("m1", "m2");
            experiment.Settings.StartupInstrumentMethod = "startup";
            experiment.Settings.ShutdownInstrumentMethod = "shutdown";
            module.On("SequenceStart", e => module.Controller.Resume());
            // This subscriber throws on every event. The sequence must still reach
            // SequenceComplete and the other subscribers must still record.
            module.Controller.EventStream.Subscribe(e => throw new InvalidOperationException("a failing subscriber"));
            var job = module.Submit(experiment);
            module.WaitFor("SequenceComplete", job);

            var method = new[] { "SampleAcquire", "RunInstrumentMethodStart", "RunInstrumentMethodComplete" };
            var sample = new[] { "SampleAcquire", "RunInstrumentMethodStart", "SampleComplete" };
            // Method runs end in RunInstrumentMethodComplete and sample runs end in
            // SampleComplete. Only the events with this job id are compared, in order.
            var expected = new[] { "SequenceStart" }.Concat(method).Concat(sample).Concat(sample).Concat(method).Append("SequenceComplete");
            Assert.Equal(expected, module.Events.Items.Where(e => e.JobId == job).Select(e => e.EventName));
            // SampleComplete is raised only for the two real injections, in submission order.
            var injections = module.Events.Items.OfType<AcqInjectionEventArgs>().Where(e => e.EventName == "SampleComplete").Select(e => e.InjectionId);
            Assert.Equal(experiment.Injections.Select(i => i.Id), injections);

            var runMonitor = module.Host.RunMonitor.Items;
            var acquireStart = runMonitor.OfType<ExperimentAcqRunEventNotifyEventArgs>().Where(e => e.AcqRunEvent == AcquisitionRunEvent.AcquireStart).ToArray();
            // There is one AcquireStart per run, four in all. The startup run takes row 1, so the
            // first injection at index 1 is labelled "Sequence Row #2".
            Assert.Equal(4, acquireStart.Length);
            Assert.Equal("Sequence Row #2\r\nInjection 1", acquireStart[1].InstrumentMessageString);
            Assert.Equal(acquireStart[1].InstrumentMessageString, acquireStart[1].DeviceMessage.Message);
            var runStates = runMonitor.OfType<ExperimentAcqRunStateChangedEventArgs>().Where(e => e.SequenceId == new Guid(job)).ToArray();
            Assert.Contains(runStates, e => e.AcqRunState == AcqusitionRunState.AllDevicesReady && e.AcqRunStateAlias == "Ready");
            Assert.Contains(runStates, e => e.AcqRunState == AcqusitionRunState.RunInProgress && e.AcqRunStateAlias == "Acquiring");
            Assert.Contains(runMonitor.OfType<InjectionAcquireStartEventArgs>(), e => e.InjectionId == experiment.Injections[0].Id && e.JobId == job);
            Assert.Contains(runMonitor.OfType<InjectionAcquireEndEventArgs>(), e => e.InjectionId == experiment.Injections[1].Id && e.JobId == job);

            // The sequence list holds four acquisition samples: startup, two injections and
            // shutdown.
            Assert.Contains(module.SequenceData.Items.OfType<SequenceListChangedEventArgs>(), e => e.SequenceIds.Contains(new Guid(job)) && e.sequenceInfoList.Single().Item2.AcquisitionSamples.Count == 4);
            module.SystemMonitor.WaitFor<AcquisitionStateChangedEventArgs>(e => !e.Status.IsBusy);
            // The acquisition state is busy first and becomes not busy once the sequence is done.
            Assert.True(module.SystemMonitor.Items.OfType<AcquisitionStateChangedEventArgs>().First().Status.IsBusy);
            // One nominal flow gradient request is raised per run, giving 4.
            Assert.Equal(4, module.Host.NominalFlowGradientRequests);
        }

        [Fact]
        public void ErrorsPausesAndDeletions_AreReported()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var controller = module.Controller;
            var service = AcquisitionService.GetServer("localhost");
            // The empty method of the middle injection makes that sample fail with
            // "MethodLocationError", after which the sequence pauses.
            var experiment = Experiment.With("m1", string.Empty, "m3");
            module.On("SequenceStart", e => controller.Resume());
            var job = module.Submit(experiment);
            var sequenceId = new Guid(job);

            var error = (AcqInjectionEventArgs)module.WaitFor("SampleError", job);
            Assert.Equal(experiment.Injections[1].Id, error.InjectionId);
            Assert.Equal("MethodLocationError", error.ErrorMessage);
            module.WaitFor("SequencePaused", job);
            Assert.True(service.IsPaused(string.Empty));

            // No startup method is set, so AcquisitionSamples[2] is the third injection. Removing
            // it while paused raises SampleDeleted with that injection's id.
            var third = controller.GetSequenceDetails(sequenceId).AcquisitionSamples[2].Id;
            Assert.True(controller.RemoveSample(sequenceId, third).Result);
            Assert.Equal(experiment.Injections[2].Id, ((AcqInjectionEventArgs)module.WaitFor("SampleDeleted", job)).InjectionId);
            controller.Resume();
            module.WaitFor("SequenceResumed", job);
            module.WaitFor("SequenceComplete", job);

            // Pausing keeps the next two submissions from running, so they can still be removed.
            controller.Pause();
            var acquireX = module.Submit(Experiment.With("m1").WithCapability(CapabilityTypes.AcquireX, new BaseCapabilityInfo()));
            var pending = module.Submit(Experiment.With("m1"));
            // Removing the only sample of the AcquireX sequence deletes the whole sequence.
            Assert.True(controller.RemoveSample(new Guid(acquireX), controller.GetSequenceDetails(new Guid(acquireX)).AcquisitionSamples[0].Id).Result);
            module.WaitFor("SequenceDeleted", acquireX);
            Assert.True(controller.RemoveSequence(new Guid(pending)).Result);
            module.WaitFor("SequenceDeleted", pending);
        }

        [Fact]
        public void GroupMapping_RewritesTheInstrumentMessageOfTheMappedExperiment()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var controller = module.Controller;
            var experiment = Experiment.With("m1", "m2", "m3");
            // The job id is made before submitting, so the SequenceStart handler can map it to a
            // group.
            var job = Guid.NewGuid().ToString();
            module.On("SequenceStart", e =>
            {
                // With this mapping the first injection's message starts with the group name, as
                // the first expected message shows.
                controller.AddGroupInfoMapping(job, ("Group A", experiment));
                controller.Resume();
            });
            module.On("SampleComplete", e =>
            {
                controller.RemoveGroupInfoMapping(new List<string> { job });
                // The expected messages show that after this remapping the later injections get
                // the plain "Sequence Row #n" text.
                controller.AddGroupInfoMapping(job, ("GroupIdForV0100", experiment));
            });
            module.Submit(experiment, job);
            module.WaitFor("SequenceComplete", job);

            var messages = module.Host.RunMonitor.Items.OfType<ExperimentAcqRunEventNotifyEventArgs>()
                .Where(e => e.AcqRunEvent == AcquisitionRunEvent.AcquireStart).Select(e => e.InstrumentMessageString);
            Assert.Equal(new[] { "Group A injection name Injection 1\r\nInjection 1\r\n", "Sequence Row #2\r\nInjection 2", "Sequence Row #3\r\nInjection 3" }, messages);
        }
    }
}
