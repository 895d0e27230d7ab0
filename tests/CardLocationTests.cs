using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data;
using TNGVIExtDataContracts;
using Xunit;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Tests
{
    public class CardLocationTests
    {
        /// <summary>
        /// Tandem run mode with fail-over enabled; both tests expect this to come back as IsTandem
        /// and IsFailOverModeEnabled both true.
        /// </summary>
        private static readonly GhInfoCapability TandemFailOver = new GhInfoCapability { RunMode = GhInfoCapability.GhRunMode.Tandem, FailOverMode = GhInfoCapability.GhFailOverMode.Enabled };

        /// <summary>
        /// A card position that is not one of the module's capability types.
        /// </summary>
        public class ForeignCard : GhInjectionData
        {
        }

        /// <summary>
        /// Builds 20 entries with the JSON at index 19, so it lands in the last slot, like the
        /// 20-entry UserText of a sample.
        /// </summary>
        private static string[] Texts(string capabilityJson) => Enumerable.Repeat(string.Empty, 19).Append(capabilityJson).ToArray();

        /// <summary>
        /// Serialized sample extension data holding one injection entry on the given cassette
        /// position ("Left" or "Right").
        /// </summary>
        private static string OnCard(string position) => new SampleExtensionInfo { CapabilityData = { new GhInjectionData { GhCardPosition = position } } }.Serialize();

        [Fact]
        public void MethodValidationRequest_AnswersTheRowsCard_OrTheError()
        {
            // The service is started before Build, so the module finds it running.
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            // A fresh GUID name keeps parallel or repeated runs from sharing a file.
            var sequenceFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.sld.json");
            var label = JsonConvert.SerializeObject(new SequenceExtensionInfo { Capabilities = { [CapabilityTypes.Gateshead] = TandemFailOver } }, CapabilitiesManager.TypeNameSettings);
            File.WriteAllText(sequenceFile, JsonConvert.SerializeObject(new
            {
                UserLabel = Texts(label),
                Samples = new[] { new { UserText = Texts(OnCard("Right")) }, new { UserText = Texts(OnCard("Left")) }, new { UserText = Texts(string.Empty) },
                    new { UserText = Texts(new SampleExtensionInfo { CapabilityData = { new ForeignCard { GhCardPosition = "Left" } } }.Serialize()) } },
            }));

            // Each call uses a new request ID and waits for the response carrying that ID, so
            // answers from other requests are ignored.
            GHCardLocationForMethodValidationResponse Ask(string file, int row)
            {
                var requestId = Guid.NewGuid().ToString();
                module.Host.CardLocationRequest(new GHCardLocationForMethodValidationRequest { RequestID = requestId, SequenceFilename = file, SequenceRowID = row }, DateTime.Now);
                return module.Host.Responses.WaitFor<GHCardLocationForMethodValidationResponse>(r => r.RequestID == requestId);
            }

            // Row numbers count from zero: row 1 is the second sample, the one on "Left", while
            // row 0 holds "Right".
            var response = Ask(sequenceFile, 1);
            Assert.Equal((GHCardLocation.nanoCartCassette_Left, true, true, string.Empty), (response.Location, response.IsTandem, response.IsFailOverModeEnabled, response.ErrorID));
            Assert.Equal("XCaliburViExtClient", response.DeviceID);

            // Row 2 has an empty capability text.
            response = Ask(sequenceFile, 2);
            Assert.Equal("FailToFetchCardPosition", response.ErrorID);
            Assert.Equal($"Fail to fetch the nanoCart position, sequence file: {sequenceFile}", response.Error);
            // Row 3 holds a card of a type outside the module's own capability types, and gets the
            // same error as an empty row.
            Assert.Equal("FailToFetchCardPosition", Ask(sequenceFile, 3).ErrorID);

            var missing = sequenceFile + ".missing";
            // A path that does not exist gets a different error ID from a row without a card.
            response = Ask(missing, 1);
            Assert.Equal("SequenceFileNotFound", response.ErrorID);
            Assert.Equal($"sequence file not found: {missing}", response.Error);
        }

        [Fact]
        public void CurrentCardRequest_AnswersTheRunningAndTheNextSamplesCards()
        {
            ModuleContainer.StartService();
            using var module = ModuleContainer.Build();
            var experiment = Experiment.With("m1", "m2").WithCapability(CapabilityTypes.Gateshead, TandemFailOver);
            experiment.Injections[0].UserText[19] = OnCard("Left");
            experiment.Injections[1].UserText[19] = OnCard("Right");
            var job = module.Submit(experiment);
            // The request is sent only once the job reaches AllDevicesReady, so m1's injection
            // ("Left") is current and m2's ("Right") is next.
            module.WaitForRunState(AcqusitionRunState.AllDevicesReady, job);

            module.Host.CurrentCardRequest(new GHCurrentCardRequest { RequestID = "current" }, DateTime.Now);
            var response = module.Host.Responses.WaitFor<GHCurrentCardResponse>(r => r.RequestID == "current");
            // A null ErrorID and an empty one both count as success.
            Assert.Equal(string.Empty, response.ErrorID ?? string.Empty);
            Assert.Equal((GHCardLocation.nanoCartCassette_Left, GHCardLocation.nanoCartCassette_Right, true, true), (response.Location, response.NextSampleCardLocation.Value, response.IsTandem, response.IsFailOverModeEnabled));
        }
    }
}
