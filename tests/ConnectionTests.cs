using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Constants;
using Thermo.Xcalibur.Common.Models.DeviceSystem.Events;
using Thermo.Xcalibur.Common.Models.SequenceData.Events;
using Thermo.Xcalibur.Service.Module.Acquisition.Interfaces;
using ThermoFisher.Foundation.Acquisition;
using Xunit;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// The returned event is set only by a notification that has no error. Subscribe before
        /// connecting so the notification is not missed.
        /// </summary>
        private static ManualResetEventSlim ConnectNotification(IAcquisitionManager manager)
        {
            var connected = new ManualResetEventSlim();
            manager.RequestConnectFinishedNotification += (sender, error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    connected.Set();
                }
            };
            return connected;
        }

        [Fact]
        public void Start_ConnectsToTheRunningService_OrWaitsForItToStart()
        {
            ModuleContainer.StartService();
            using (var module = ModuleContainer.Build())
            {
                var manager = module.Resolve<IAcquisitionManager>();
                Assert.True(manager.IsConnected);
                // The empty instrument name selects the default instrument. Its devices are
                // expected in this order.
                Assert.Equal(new[] { "Autosampler", "SimulationMS" }, module.Controller.GetAllDevicesStatus(string.Empty).Select(d => d.Name));

                manager.DisconnectFromAcquisitionService().Wait();
                Assert.False(manager.IsConnected);
                var connected = ConnectNotification(manager);
                // Reconnecting must succeed within 10 s and raise the notification before the task
                // completes.
                Assert.True(manager.ConnectToAcquisitionService(TimeSpan.FromSeconds(10)).Result);
                Assert.True(connected.IsSet);
            }

            // This manager outlives its disposed module and is checked later.
            IAcquisitionManager disposed;
            using (var module = ModuleContainer.Build())
            {
                disposed = module.Resolve<IAcquisitionManager>();
            }

            using (var module = ModuleContainer.Build())
            {
                var manager = module.Resolve<IAcquisitionManager>();
                // This module starts disconnected, so it has to connect by itself once
                // StartService runs, within 20 s.
                Assert.False(manager.IsConnected);
                var connected = ConnectNotification(manager);
                var disposedConnected = ConnectNotification(disposed);

                ModuleContainer.StartService();
                Assert.True(connected.Wait(TimeSpan.FromSeconds(20)));
                Assert.True(manager.IsConnected);
                // The disposed manager must not report a connection, even though the service is
                // now running.
                Assert.False(disposedConnected.Wait(TimeSpan.FromSeconds(2)));
            }
        }

        [Fact]
        public void ServiceShutdown_HandsTheQueuedExperimentsToDeleteExperiment_AndReconnects()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var manager = module.Resolve<IAcquisitionManager>();
            var deleted = new ConcurrentQueue<string>();
            // Returning true accepts each deletion; the IDs are recorded for the check after Stop.
            module.Controller.DeleteExperiment += jobId =>
            {
                deleted.Enqueue(jobId);
                return true;
            };
            var job = Guid.NewGuid().ToString();
            // With the controller paused, the job is expected to stay queued until the service
            // stops.
            module.Controller.Pause();
            Assert.True(module.Controller.Submit(job, Experiment.With("method"), out var error), error);
            // The job ID is a GUID string, and the test waits until the service's sequence list
            // holds it.
            module.SequenceData.WaitFor<SequenceListChangedEventArgs>(e => e.SequenceIds.Contains(new Guid(job)));

            var connected = ConnectNotification(manager);
            // The deleted list is checked right after Stop returns, with no wait, and must hold
            // exactly this one job.
            AcquisitionService.Stop();
            Assert.Equal(new[] { job }, deleted);
            Assert.False(manager.IsConnected);
            module.SystemMonitor.WaitFor<AcquisitionServiceStateChangedEventArgs>(e => e.State == AcquisitionServiceState.Shutdown);

            // The handler was subscribed before the stop, so it catches the reconnection after the
            // restart.
            ModuleContainer.StartService();
            Assert.True(connected.Wait(TimeSpan.FromSeconds(20)));
            Assert.True(manager.IsConnected);
        }
    }
}
