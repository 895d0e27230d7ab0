/*
 * Tests the acquisition queue module end to end. Each test starts the service, builds a disposable
 * module and drives its Controller to submit experiments, pause or resume the queue and read
 * sequences back. Handlers attached with module.On run the controller calls at set points: they
 * pause or resume on SequenceStart and SampleComplete so the queue halts at a known injection.
 * Module.WaitFor and WaitForRunState block until a named event or run state shows up for a job id,
 * so the assertions run against a settled queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Thermo.Xcalibur.Common.Models;
using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Thermo.Xcalibur.Common.Models.Experiment.Constants;
using Thermo.Xcalibur.Common.Models.SequenceData.Events;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;
using Thermo.Xcalibur.Service.Module.Acquisition.Interfaces;
using ThermoFisher.Foundation.Acquisition;
using Xunit;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Tests
{
    /// <summary>
    /// Each test uses its own module from ModuleContainer.Build, disposed by its using declaration,
    /// so event lists and queue contents do not carry over between tests.
    /// </summary>
    public class QueueTests
    {
        [Fact]
        public void Submit_QueuesStandardGatesheadAndAcquireXSequences_AndRefusesUnknownAndNull()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var controller = module.Controller;
            // Pausing first keeps the submitted sequences from starting, so their sample lists are
            // read before any row changes status.
            controller.Pause();

            var standard = Experiment.With("m1", "m2");
            standard.Settings.StartupInstrumentMethod = "startup";
            standard.Settings.ShutdownInstrumentMethod = "shutdown";
            // With startup and shutdown methods set, the two injections become four rows: startup,
            // m1, m2, shutdown. The display row numbers 1 and 2 count the injections only.
            var job = module.Submit(standard);
            var samples = controller.GetSequenceDetails(new Guid(job)).AcquisitionSamples;
            Assert.Equal(new[] { true, false, false, false }, samples.Select(s => s.IsStartUpMethod));
            Assert.True(samples[3].IsShutDownMethod);
            Assert.Equal(standard.Injections.Select(i => i.Id), samples.Skip(1).Take(2).Select(s => s.InjectionId));
            Assert.Equal(new[] { 1, 2 }, samples.Skip(1).Take(2).Select(s => s.DisplayRowNumber));
            var metadata = controller.GetSequenceDetails(new Guid(job)).OtherSequenceData;
            Assert.Equal(job, metadata.ExperimentJobId);
            Assert.True(metadata.IsUsedWorkflow);
            Assert.False(metadata.IsAcquireXSubmission);

            // A Gateshead capability does not add a hidden row: one injection gives exactly one
            // sample, and the submission is not flagged as AcquireX.
            job = module.Submit(Experiment.With("m1").WithCapability(CapabilityTypes.Gateshead, new GhInfoCapability()));
            var gateshead = controller.GetSequenceDetails(new Guid(job));
            Assert.Single(gateshead.AcquisitionSamples);
            Assert.False(gateshead.OtherSequenceData.IsAcquireXSubmission);

            // An AcquireX capability appends a hidden row after the real injections. For that row
            // both the injection id and the sample id equal HiddenInjection.AcquisitionSampleId.
            var acquireX = Experiment.With("m1", "m2").WithCapability(CapabilityTypes.AcquireX, new BaseCapabilityInfo());
            job = module.Submit(acquireX);
            var sequence = controller.GetSequenceDetails(new Guid(job));
            Assert.Equal(acquireX.Injections.Select(i => i.Id).Append(HiddenInjection.AcquisitionSampleId), sequence.AcquisitionSamples.Select(s => s.InjectionId));
            Assert.Equal(HiddenInjection.AcquisitionSampleId, sequence.AcquisitionSamples.Last().Id);
            Assert.True(sequence.OtherSequenceData.IsAcquireXSubmission);

            var unknown = Experiment.With("m1");
            // Slot 19 of UserLabel carries the capability map as JSON. A key the controller does
            // not recognise makes Submit return false with an error text instead of queuing the
            // sequence.
            unknown.UserLabel[19] = "{\"Capabilities\":{\"7\":{}}}";
            Assert.False(controller.Submit(Guid.NewGuid().ToString(), unknown, out var error));
            Assert.Contains("Unknown experiment", error);
            Assert.False(controller.Submit(Guid.NewGuid().ToString(), null, out error));
            Assert.Contains("experiment cannot be null", error);
            // Only the standard, Gateshead and AcquireX submissions are queued: the two refused
            // calls add nothing, so the count is 3.
            Assert.Equal(3, controller.GetSequenceQueue().Result.Length);
        }

        [Fact]
        public void InsertInjection_ReinjectsAfterACompletedInjection_AndRefusesARunningOrUnknownOne()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var controller = module.Controller;
            var experiment = Experiment.With("m1", "m2", "m3");
            var (first, second, third) = (experiment.Injections[0], experiment.Injections[1], experiment.Injections[2]);
            // The two handlers together let the first and second injections run and then stop the
            // queue, so the third is still pending when the inserts happen.
            module.On("SequenceStart", e => controller.Resume());
            module.On("SampleComplete", e => { if (((AcqInjectionEventArgs)e).InjectionId == second.Id) controller.Pause(); });
            var job = module.Submit(experiment);
            module.Events.WaitFor<AcqInjectionEventArgs>(e => e.EventName == "SampleComplete" && e.InjectionId == second.Id);

            // Reinjecting the completed first injection adds a new pending row right after it. The
            // list goes from first, second, third to first, first, second, third.
            Assert.True(controller.InsertInjection(job, experiment, first.Id, out var error), error);
            // This call must leave exactly one more row than before, a second-injection row named
            // raw2-again placed ahead of the reference injection. That makes 3 original rows + 1 +
            // 1 = 5.
            Assert.True(controller.InsertInjectionAtReferenceInjection(job, experiment, new List<(Guid, string)> { (second.Id, "raw2-again"), (third.Id, "raw3-again") }, third.Id, out error), error);
            var samples = controller.GetSequenceDetails(new Guid(job)).AcquisitionSamples;
            Assert.Equal(new[] { first.Id, first.Id, second.Id, second.Id, third.Id }, samples.Select(s => s.InjectionId));
            Assert.Equal(SampleRunStatus.Pending, samples[1].Status);
            Assert.Equal("raw2-again", samples[3].RawFileName);

            // An injection id that is not in the sequence is refused with a "Not able to locate"
            // text.
            Assert.False(controller.InsertInjection(job, experiment, Guid.NewGuid(), out error));
            Assert.Contains("Not able to locate", error);
            // The manager is called directly with a new random sequence id, which it reports as a
            // failed insert.
            Assert.False(module.Resolve<IAcquisitionManager>().InsertSample(Guid.NewGuid(), job, experiment, first, 0, 1, out error));
            Assert.Contains("Failed to insert", error);

            string refusal = null;
            // The handler tries to reinject the first injection while it is being acquired and
            // keeps the refusal text for the assertion.
            module.On("SampleAcquire", e => controller.InsertInjection(job, experiment, first.Id, out refusal));
            controller.Resume();
            // The wait also requires the refusal to be set, so the assertion cannot run before the
            // SampleAcquire handler has finished.
            module.Events.WaitFor<AcqInjectionEventArgs>(e => e.EventName == "SampleComplete" && e.InjectionId == first.Id && refusal is not null);
            Assert.Contains("CANNOT BE REINJECTED", refusal);
        }

        [Fact]
        public void RunControl_PausesResumesStartsStopsAndRaisesTheUserError()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var controller = module.Controller;
            // The service obtained by host name must agree with the controller on the paused flag
            // after both Pause and Resume.
            var service = AcquisitionService.GetServer("localhost");
            Assert.True(controller.Pause());
            Assert.True(controller.IsPaused() && service.IsPaused(string.Empty));
            Assert.True(controller.Resume());
            Assert.False(controller.IsPaused() || service.IsPaused(string.Empty));

            // The first sample waits until the sequence is prepared and resumed.
            var job = module.Submit(Experiment.With("m1"));
            module.WaitForRunState(AcqusitionRunState.AllDevicesReady, job);
            Assert.DoesNotContain(module.Events.Items, e => e.EventName == "SampleAcquire");
            controller.Resume();
            module.WaitFor("SampleAcquire", job);
            module.WaitFor("SequenceComplete", job);

            job = module.Submit(Experiment.With("m1"));
            module.WaitForRunState(AcqusitionRunState.AllDevicesReady, job);
            // StartRun starts the prepared sample without a Resume call.
            Assert.True(controller.StartRun());
            module.WaitFor("SampleAcquire", job);
            module.WaitFor("SequenceComplete", job);

            // A stopped queue starts no further injection until Resume; a user error reports the running injection only.
            var experiment = Experiment.With("m1", "m2", "m3");
            job = module.Submit(experiment);
            module.WaitForRunState(AcqusitionRunState.AllDevicesReady, job);
            // StopRun aborts the injection that is being prepared and leaves the queue paused.
            Assert.True(controller.StopRun());
            Assert.Equal(experiment.Injections[0].Id, ((AcqInjectionEventArgs)module.WaitFor("SampleAbort", job)).InjectionId);
            Assert.True(controller.IsPaused());
            // The 500 ms sleep gives a wrongly running queue time to start the next injection, so
            // the absence check that follows means something.
            Thread.Sleep(500);
            Assert.DoesNotContain(module.Events.Items, e => e.EventName == "SampleAcquire" && e.JobId == job);
            // After the stop, the second injection is still pending rather than aborted or
            // skipped.
            Assert.Equal(SampleRunStatus.Pending, controller.GetSequenceDetails(new Guid(job)).AcquisitionSamples[1].Status);

            // Raising a user error inside SampleAcquire ties the error to the injection then
            // running, which is the second one.
            module.On("SampleAcquire", e => controller.RaiseUserError());
            controller.Resume();
            var sampleError = (AcqInjectionEventArgs)module.WaitFor("SampleError", job);
            Assert.Equal(experiment.Injections[1].Id, sampleError.InjectionId);
            // The handler is changed to do nothing before resuming again, so the third injection
            // completes without an error. The sequence therefore ends with exactly one
            // SampleError.
            module.On("SampleAcquire", e => { });
            controller.Resume();
            module.WaitFor("SequenceComplete", job);
            Assert.Single(module.Events.Items, e => e.EventName == "SampleError");
        }

        [Fact]
        public void Delete_RemovesThePendingRows_WithOneAuditRecordEach()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var controller = module.Controller;
            var experiment = Experiment.With("m1", "m2", "m3", "m4", "m5").WithCapability(CapabilityTypes.AcquireX, new BaseCapabilityInfo());
            var injections = experiment.Injections.Select(i => i.Id).ToArray();
            // Pausing on every SampleComplete means only the first injection completes before the
            // queue stops, and every later row stays pending.
            module.On("SequenceStart", e => controller.Resume());
            module.On("SampleComplete", e => controller.Pause());
            var job = module.Submit(experiment);
            // A second sequence is queued behind the first and never starts, so it can be deleted
            // as a whole pending experiment.
            var pending = module.Submit(Experiment.With("m1", "m2"));
            module.WaitFor("SampleComplete", job);
            var sequenceId = new Guid(job);

            // Skipping to the fourth injection deletes the pending rows between it and the
            // completed first one, here injections[1] and injections[2].
            Assert.True(controller.DeleteInjectionsSkipTo(injections[3]));
            Assert.Equal(new[] { injections[0], injections[3], injections[4], HiddenInjection.AcquisitionSampleId }, controller.GetSequenceDetails(sequenceId).AcquisitionSamples.Select(s => s.InjectionId));
            // Deleting all pending rows removes the remaining real injections but keeps the hidden
            // AcquireX row.
            Assert.True(controller.DeleteAllPendingInjections());
            Assert.Equal(new[] { injections[0], HiddenInjection.AcquisitionSampleId }, controller.GetSequenceDetails(sequenceId).AcquisitionSamples.Select(s => s.InjectionId));

            Assert.True(controller.DeletePendingExperiment(pending));
            module.WaitFor("SequenceDeleted", pending);
            Assert.Equal(new[] { sequenceId }, controller.GetSequenceQueue().Result);
            // Each audit batch is cut down to the text from "row:" onward. The first delete
            // reports rows 2 and 3. The second delete also reports rows 2 and 3, because the rows
            // were numbered again after the first delete (0, 3, 4, hidden). The pending experiment
            // reports its own rows 1 and 2.
            var rows = module.Host.AuditRecords.Select(records => records.Select(r => r.Item1.Substring(r.Item1.IndexOf("row:"))).ToArray()).ToArray();
            Assert.Equal(new[] { new[] { "row: 2 Deleted", "row: 3 Deleted" }, new[] { "row: 2 Deleted", "row: 3 Deleted" }, new[] { "row: 1 Deleted", "row: 2 Deleted" } }, rows);

            var first = controller.GetSequenceDetails(sequenceId).AcquisitionSamples[0].Id;
            // The remaining two rows, the completed first and the hidden one, are removed by id.
            // That leaves an empty sample list, and then the sequence itself is removed.
            Assert.True(controller.RemoveSample(sequenceId, first).Result);
            Assert.True(controller.RemoveSamples(sequenceId, new[] { HiddenInjection.AcquisitionSampleId }).Result);
            Assert.Empty(controller.GetSequenceDetails(sequenceId).AcquisitionSamples);
            Assert.True(controller.RemoveSequence(sequenceId).Result);
            Assert.Empty(controller.GetSequenceQueue().Result);

            // Deleting on the abort of the first injection keeps the aborted one.
            module.On("SequenceStart", e => { });
            // Resume clears the pause left by the earlier SampleComplete handler, so the new
            // sequence can reach AllDevicesReady and be stopped there.
            module.On("SampleAbort", e => controller.DeleteAllPendingInjections());
            controller.Resume();
            var stopped = Experiment.With("m1", "m2");
            job = module.Submit(stopped);
            module.WaitForRunState(AcqusitionRunState.AllDevicesReady, job);
            Assert.True(controller.StopRun());
            module.WaitFor("SampleAbort", job);
            // Only the second, pending injection is deleted, and the aborted first injection stays
            // in the list.
            Assert.Equal(new[] { stopped.Injections[0].Id }, controller.GetSequenceDetails(new Guid(job)).AcquisitionSamples.Select(s => s.InjectionId));
        }

        [Fact]
        public void Query_TellsTheQueueItsSequencesSamplesAndActiveInjection()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var controller = module.Controller;
            // A module with nothing submitted reports an empty queue, not busy, and no active
            // injection.
            Assert.Empty(controller.GetSequenceQueue().Result);
            Assert.False(controller.IsAcquisitionQueueBusy());
            Assert.False(controller.CheckIsInjectionInActiveState());

            var experiment = Experiment.With("m1", "m2");
            var job = module.Submit(experiment);
            var sequenceId = new Guid(job);
            Assert.Equal(new[] { sequenceId }, controller.GetSequenceQueue().Result);
            Assert.True(controller.IsAcquisitionQueueBusy());
            var samples = controller.GetSequenceDetails(sequenceId).AcquisitionSamples;
            // Sample rows hold the raw file name without an extension, while
            // GetNameOfInjectionRawFile returns it with ".raw" added.
            Assert.Equal(new[] { "raw1", "raw2" }, samples.Select(s => s.RawFileName));
            Assert.Equal(experiment.Injections[1].Id, controller.GetSampleInformation(sequenceId, samples[1].Id).Result.InjectionId);

            module.WaitForRunState(AcqusitionRunState.AllDevicesReady, job);
            // An injection whose devices are ready already counts as active.
            Assert.True(controller.CheckIsInjectionInActiveState());
            Assert.Equal("raw1.raw", controller.GetNameOfInjectionRawFile(experiment.Injections[0].Id));
            // An empty injection id is rejected with an ArgumentException rather than an empty
            // name.
            Assert.Throws<ArgumentException>(() => controller.GetNameOfInjectionRawFile(Guid.Empty));
        }

        [Fact]
        public void RunState_IsTheServicesLastState_WithItsText()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var job = module.Submit(Experiment.With("m1"));
            module.WaitForRunState(AcqusitionRunState.AllDevicesReady, job);
            // The reported state mirrors the service's latest one: its alias text, the running
            // sequence, and its first sample as the current sample.
            var runState = module.Controller.GetRunStateInformation();
            Assert.Equal(AcqusitionRunState.AllDevicesReady, runState.AcqRunState);
            Assert.Equal("Ready", runState.AcqRunStateAlias);
            Assert.Equal(new Guid(job), runState.SequenceInfo.Id);
            Assert.Equal(runState.SequenceInfo.AcquisitionSamples[0].Id, runState.SampleId);

            var manager = module.Resolve<IAcquisitionManager>();
            // The expected text for each run state when no alias is passed. Several states share a
            // text, for example Starting and CheckingDevices both read "Check Devices".
            var texts = new Dictionary<RunState, string>
            {
                [RunState.NotRunning] = string.Empty,
                [RunState.LoadingDevices] = "Loading Devices",
                [RunState.Starting] = "Check Devices",
                [RunState.CheckingDevices] = "Check Devices",
                [RunState.ReadyToSendBarcode] = "Ready to Download",
                [RunState.WaitingForBarcode] = "Waiting for Barcode",
                [RunState.DownloadingMethod] = "Downloading",
                [RunState.DevicesGettingReady] = "Devices are Getting Ready",
                [RunState.AcqPreProgramRunning] = "Pre Acquisition Program Running",
                [RunState.AllDevicesReady] = "Ready",
                [RunState.ContactClosureDevicesStarted] = "Contact Closure Devices Started",
                [RunState.ControlDeviceStarted] = "Control Device Started",
                [RunState.RunInProgress] = "Acquiring",
                [RunState.EndingUp] = "Downloading",
                [RunState.AcqPostProgramRunning] = "Post Acquisition Program Running",
                [RunState.Suspended] = "Waiting for Devices",
                [RunState.Stopping] = "Devices Stopping",
                [RunState.Acquiring] = string.Empty,
            };
            foreach (var text in texts)
            {
                Assert.Equal(text.Value, manager.GetRunStateString(null, text.Key, null, Guid.Empty));
                // A supplied alias replaces the text for every state except LoadingDevices,
                // NotRunning and Acquiring, which keep their fixed text.
                var withAlias = text.Key == RunState.LoadingDevices || text.Key == RunState.NotRunning || text.Key == RunState.Acquiring ? text.Value : "alias";
                Assert.Equal(withAlias, manager.GetRunStateString(null, text.Key, "alias", Guid.Empty));
            }

            var sequence = new AcquisitionSequenceInfo();
            var startup = new SampleInformationModel { Id = Guid.NewGuid(), IsStartUpMethod = true };
            var shutdown = new SampleInformationModel { Id = Guid.NewGuid(), IsShutDownMethod = true };
            sequence.AcquisitionSamples.AddRange(new[] { startup, shutdown });
            // EndingUp normally reads "Downloading". When the sample id points at a startup or
            // shutdown row, it names that method instead.
            Assert.Equal("Startup Method Running", manager.GetRunStateString(sequence, RunState.EndingUp, string.Empty, startup.Id));
            Assert.Equal("Shutdown Method Running", manager.GetRunStateString(sequence, RunState.EndingUp, string.Empty, shutdown.Id));
        }

        [Fact]
        public void ExperimentEnd_WaitsForTheAcquireXSubmission_AndRemovesTheHiddenInjection()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var controller = module.Controller;
            // While an AcquireX submission is open, Resume(true) blocks. The 300 ms check proves
            // it has not returned, and ending the submission lets it finish within 5 seconds.
            controller.StartAcquireXExperimentSubmission();
            var resume = Task.Run(() => controller.Resume(true));
            Assert.False(resume.Wait(300));
            controller.EndAcquireXExperimentSubmission();
            Assert.True(resume.Wait(5000));

            module.On("SequenceStart", e => controller.Resume());
            module.On("SampleComplete", e => controller.Pause());
            var job = module.Submit(Experiment.With("m1").WithCapability(CapabilityTypes.AcquireX, new BaseCapabilityInfo()));
            module.WaitFor("SampleComplete", job);
            // Ending the experiment removes the hidden AcquireX row. The wait holds until a change
            // event shows one sample left, before the queue is resumed.
            controller.ExperimentEnded(job);
            module.SequenceData.WaitFor<SampleChangedEventArgs>(e => e.AcqSequenceInfo.AcquisitionSamples.Count == 1);
            controller.Resume();
            module.WaitFor("SequenceComplete", job);
            // The sequence completes normally instead of being deleted after the hidden row is
            // removed.
            Assert.DoesNotContain(module.Events.Items, e => e.EventName == "SequenceDeleted");
        }
    }
}
