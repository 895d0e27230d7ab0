using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Interfaces;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities;
using Thermo.Xcalibur.Common.Models.Experiment.Capabilities.Data;
using Thermo.Xcalibur.Common.Models.Extensions;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;
using TNGVIExtDataContracts;

namespace Thermo.Xcalibur.Service.Module.Acquisition
{
    /// <summary>
    /// A helper for getting card location on specifed device methods.
    /// e.g:
    ///     1. handling method: "SubmitSequence"
    ///     2. running status change method: "PrepareForRun"
    /// </summary>
    class CardLocMethodValidationHelper
    {
        #region Fields

        /// <summary>
        /// Error identifier for a failure to fetch the card location
        /// </summary>
        private const string CardLocationFetchFailure = "FailToFetchCardPosition";

        /// <summary>
        /// Error identifier for a missing sequence file
        /// </summary>
        private const string SequenceFileNotFound = "SequenceFileNotFound";

        private readonly ILogger _logger;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CardLocMethodValidationHelper"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public CardLocMethodValidationHelper(ILogger logger)
        {
            _logger = logger;
            // Each entry point gets its own cache, so loading samples for one method never
            // replaces the samples held for the other.
            DeviceSubmitSeqMethodValidationInfo = new DeviceMethodValidationInfo<SampleInformation>();
            DevicePrepareForRunMethodValidationInfo = new DeviceMethodValidationInfo<SampleInformationModel>();
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Validation object for submit sequence method
        /// </summary>
        public DeviceMethodValidationInfo<SampleInformation> DeviceSubmitSeqMethodValidationInfo { get; }

        /// <summary>
        /// Validation object for running status change method
        /// </summary>
        public DeviceMethodValidationInfo<SampleInformationModel> DevicePrepareForRunMethodValidationInfo { get; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Gets the card location from a list of acquisition samples, which is used to initialize the sample list
        /// </summary>
        /// <param name="rowId">row identifier, or an index value for the samples, which maps to the submitted samples list to the Device Service.</param>
        /// <param name="cardLocation">The card location.</param>
        /// <returns>An error string for empty string</returns>
        public string GetSubmitSequenceCardLocation(int rowId, out GHCardLocation cardLocation)
        {
            return GetCardLocation(rowId, DeviceSubmitSeqMethodValidationInfo, out cardLocation);
        }

        /// <summary>
        /// Gets the card location from a list of sample information model, which is used for the prepare for run method.
        /// </summary>
        /// <param name="rowId">row identifier, or an index value for the samples, which maps to the submitted samples list to the Device Service.</param>
        /// <param name="cardLocation">The card-injector assembly location, i.e. left or right.</param>
        /// <returns>An error string for empty string</returns>
        public string GetPrepareForRunCardLocation(int rowId, out GHCardLocation cardLocation)
        {
            return GetCardLocation(rowId, DevicePrepareForRunMethodValidationInfo, out cardLocation);
        }

        /// <summary>
        /// Gets the sequence user label from a sequence file.
        /// </summary>
        /// <param name="seqFileName">sequence file name</param>
        /// <param name="rowId">row identifier for experiments/samples</param>
        /// <param name="deviceMethodValidationInfo">cached device method info</param>
        /// <returns>error</returns>
        public string GetGhInfoCapabilityFromSequenceFile<T>(string seqFileName, int rowId, DeviceMethodValidationInfo<T> deviceMethodValidationInfo) where T : class
        {
            // The file is reloaded only when the cache is empty, the name differs ignoring case,
            // or the accessor or capability is missing. Otherwise the cached accessor, capability
            // and samples from the earlier load are reused.
            if (string.IsNullOrWhiteSpace(deviceMethodValidationInfo.SequenceFileName) ||
                string.Compare(deviceMethodValidationInfo.SequenceFileName, seqFileName, StringComparison.OrdinalIgnoreCase) != 0 ||
                deviceMethodValidationInfo.SeqFileAccessor is null ||
                deviceMethodValidationInfo.GhSeqCapabilityInfo is null)
            {
                // The accessor is replaced before the open check. On any failure either
                // SequenceFileName keeps its old value or the capability stays null, so the next
                // call reads the file again.
                deviceMethodValidationInfo.SeqFileAccessor = SequenceFileReaderFactory.ReadFile(seqFileName);

                // Open seq file
                if (deviceMethodValidationInfo.SeqFileAccessor.IsOpen &&
                    !deviceMethodValidationInfo.SeqFileAccessor.IsError)
                {
                    var sequenceExtInfo = deviceMethodValidationInfo.SeqFileAccessor?.Info.GetExtensionInfo();
                    // The name is recorded only after a successful open, so it marks a file whose
                    // contents were actually read.
                    deviceMethodValidationInfo.SequenceFileName = seqFileName;

                    deviceMethodValidationInfo.GhSeqCapabilityInfo = sequenceExtInfo?.Capabilities?.GetCapabilityInfoByCapabilityType<GhInfoCapability>();
                    if (deviceMethodValidationInfo.GhSeqCapabilityInfo is not null)
                    {
                        // If the accessor's samples are not an IList of T, Samples becomes null
                        // and GetCardLocation then reports every row as out of range.
                        deviceMethodValidationInfo.Samples = deviceMethodValidationInfo.SeqFileAccessor.Samples as IList<T>;
                        // success
                        return string.Empty;
                    }
                    
                    _logger?.LogError($"GetGhSequenceCapabilityInfo: Not able to retrieve the GhInfoCapability. {seqFileName}, row ID: {rowId} ");
                }
                else
                {
                    _logger?.LogError($"GetGhSequenceCapabilityInfo: Open sequence file error, {deviceMethodValidationInfo.SeqFileAccessor.FileError.ErrorMessage}");
                }

                // Both an open error and a missing GhInfoCapability give the same identifier, so
                // callers cannot tell them apart.
                return CardLocationFetchFailure;
            }

            return string.Empty;  // success
        }

        /// <summary>
        /// Gets the sequence user label from sequence user labels from device service model.
        /// </summary>
        /// <param name="expUserLabels">user labels from device service model</param>
        /// <param name="seqFileName">sequence file name</param>
        /// <param name="deviceMethodValidationInfo">Device method validation</param>
        /// <param name="runningExperimentId">running experiment ID for experiments</param>
        /// <param name="activeSampleId">currently processing sample ID for acquisitions</param>
        /// <returns>error</returns>
        public string GetGhInfoCapabilityFromExpUserLabels<T>(string[] expUserLabels, string seqFileName, DeviceMethodValidationInfo<T> deviceMethodValidationInfo, Guid runningExperimentId, Guid activeSampleId)
        {
            // This cache is keyed by the running experiment ID alone; seqFileName only appears in
            // the log. Samples are not touched here.
            if (deviceMethodValidationInfo.ActiveSequenceId == runningExperimentId && deviceMethodValidationInfo.GhSeqCapabilityInfo is not null)
            {
                // success, no need to update the seq capability
                return string.Empty;
            }

            deviceMethodValidationInfo.GhSeqCapabilityInfo = expUserLabels.GetCapabilityInfoFromExperimentUserLabels<GhInfoCapability>();
            if (deviceMethodValidationInfo.GhSeqCapabilityInfo is null)
            {
                _logger?.LogError($"GetGhInfoCapabilityFromExpUserLabels: not able to get the GhInfoCapability, sequence file name {seqFileName}, active sample ID {activeSampleId}");
                return CardLocationFetchFailure;
            }

            // The ID is stored only after the capability was found, so a failed lookup is retried
            // on the next call for the same experiment.
            deviceMethodValidationInfo.ActiveSequenceId = runningExperimentId;

            return string.Empty;  // success
        }

        /// <summary>
        /// Gets the error message by error identifier.
        /// </summary>
        /// <param name="errorId">error ID</param>
        /// <param name="seqFileName">sequence file name</param>
        /// <returns>error ID to error message</returns>
        public string GetErrorMessageByErrorId(string errorId, string seqFileName)
        {
            // Null, blank or unknown identifiers, including an empty success result, map to an
            // empty message. Matching in the switch is case-sensitive.
            if (!string.IsNullOrWhiteSpace(errorId))
            {
                switch (errorId)
                {
                    case CardLocationFetchFailure:
                        return $"Fail to fetch the nanoCart position, sequence file: {seqFileName}";
                    case SequenceFileNotFound:
                        return $"sequence file not found: {seqFileName}";
                }
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Gets the card location from row identifier and a list of object
        /// </summary>
        /// <param name="rowId">row identifier, or an index value for the samples, which maps to the submitted samples list to the Device Service.</param>
        /// <param name="deviceMethodValidationInfo">device method validation object</param>
        /// <param name="cardLocation">The card location.</param>
        /// <returns>An error string for empty string</returns>
        private string GetCardLocation<T>(int rowId, DeviceMethodValidationInfo<T> deviceMethodValidationInfo, out GHCardLocation cardLocation) where T : ISampleInformation
        {
            // Init
            ISampleInformation sampleInfo = null;
            // Right is also the value left in place on every failure path, so callers must check
            // the returned error string and not rely on the location alone.
            cardLocation = GHCardLocation.nanoCartCassette_Right;

            // A rowId of -1 picks index 0 while LastUsedRowId is 0, otherwise the last sample
            // rather than the last used one. With 5 samples after row 3 was used, -1 gives index
            // 4. Any other negative value, or a row beyond the list, is logged as out of range.
            var samples = deviceMethodValidationInfo.Samples;

            // Get sample info
            if (rowId == -1 && samples?.Count > 0)
            {
                // RowID is -1: take the first sample if none was used yet, otherwise the last one
                sampleInfo = samples[deviceMethodValidationInfo.LastUsedRowId == 0 ? 0 : samples.Count - 1];
            }
            else if (rowId >= 0 && rowId < samples?.Count)
            {
                // Only a valid explicit row updates LastUsedRowId. Using row 0 keeps it at 0, so
                // later -1 calls still take the first sample.
                sampleInfo = samples[rowId];

                // Keep track of the last sample information used as future DS methods calls can be -1!
                deviceMethodValidationInfo.LastUsedRowId = rowId;
            }
            else
            {
                _logger?.LogError($"GetCardLocation: the rowId is out of range, {deviceMethodValidationInfo.SequenceFileName}, row ID: {rowId}");
            }

            if (sampleInfo is not null)
            {
                // get sample extension info
                var sampleExtInfo = sampleInfo.GetExtensionInfo();
                var ghinjdata = sampleExtInfo?.CapabilityData.GetCapabilityDataByCapabilityType<GhInjectionData>();
                if (ghinjdata != null && !string.IsNullOrWhiteSpace(ghinjdata.GhCardPosition))
                {
                    // Only "Left", ignoring case, selects the left cassette. Any other non-blank
                    // text falls back to Right.
                    cardLocation = string.Compare(ghinjdata.GhCardPosition, "Left", StringComparison.OrdinalIgnoreCase) == 0 ? GHCardLocation.nanoCartCassette_Left : GHCardLocation.nanoCartCassette_Right;
                    return string.Empty; // success, card location fetched
                }

                // The sample was found but carries no injection data or a blank card position.
                _logger?.LogError($"GetCardLocation: Not able to get GhInjectionData from sample user label, {deviceMethodValidationInfo.SequenceFileName}, row ID {rowId} ");
            }

            return CardLocationFetchFailure;// error, fail to fetch card location
        }

        #endregion Methods
    }

    /// <summary>
    /// Device Method validation info
    /// </summary>
    class DeviceMethodValidationInfo<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceMethodValidationInfo{T}"/> class.
        /// </summary>
        public DeviceMethodValidationInfo()
        {
            // A fresh instance starts in the same state as after Reset, so the first
            // GetGhInfoCapabilityFromSequenceFile call always loads the file.
            Reset();
        }

        /// <summary>
        /// Gets or sets the name of the sequence file.
        /// </summary>
        /// <value>
        /// The name of the sequence file.
        /// </value>
        public string SequenceFileName { get; set; }

        /// <summary>
        /// Gets or sets the sequence file access.
        /// </summary>
        /// <value>
        /// The sequence file access.
        /// </value>
        public ISequenceFileAccess SeqFileAccessor { get; set; }

        /// <summary>
        /// Gets or sets the ID of the active sequence.
        /// </summary>
        /// <value>
        /// The active sequence identifier.
        /// </value>
        public Guid ActiveSequenceId { get; set; }

        /// <summary>
        /// Gets or sets the gh sequence capability information.
        /// </summary>
        /// <value>
        /// The gh sequence capability information.
        /// </value>
        public GhInfoCapability GhSeqCapabilityInfo { get; set; }

        /// <summary>
        /// Gets or sets user sample identifier for the last sample information used as method call record identifier can be -1
        /// </summary>
        /// <value>
        /// The last sample.
        /// </value>
        public int LastUsedRowId { get; set; }

        /// <summary>
        /// Gets or sets the samples.
        /// This should be the <see cref="ISampleInformation"/> or <see cref="SampleInformationModel"/> object list
        /// </summary>
        public IList<T> Samples { get; set; }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset()
        {
            // An empty name forces GetGhInfoCapabilityFromSequenceFile to reload on its next call.
            SequenceFileName = string.Empty;
            SeqFileAccessor = null;
            GhSeqCapabilityInfo = null;
            LastUsedRowId = 0;
            ActiveSequenceId = Guid.Empty;
            // An empty list, not null, so a row lookup before any load falls into the out-of-range
            // branch.
            Samples = new List<T>();
        }
    }
}
