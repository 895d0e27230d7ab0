namespace Thermo.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// The acquisition settings of an experiment.
    /// </summary>
    public class AcquisitionSettings
    {
        public int StartRowNumber { get; set; } = 1;

        public int EndRowNumber { get; set; }

        public string StartupInstrumentMethod { get; set; }

        public string ShutdownInstrumentMethod { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the system option that selects the device operating mode.
        /// </summary>
        public int SystemPowerScheme { get; set; }

        public int Priority { get; set; }

        public int NamedInstConfgSelectedIndex { get; set; }

        public string[] AcquisitionDevices { get; set; } = new string[0];

        public bool IsAcquireXSubmission { get; set; }

        public bool UseQualitativeProcess { get; set; }

        public bool UseQuantitativeProcess { get; set; }

        public bool GenerateReports { get; set; }

        public bool UsePrograms { get; set; }

        public bool UseQuantitativeSummaryProcess { get; set; }

        public string PreAcquisitionProgram { get; set; } = string.Empty;

        public bool PreAcquisitionSynchronous { get; set; }

        public string PostAcquisitionProgram { get; set; } = string.Empty;

        public bool PostAcquisitionSynchronous { get; set; }
    }

    /// <summary>
    /// The 21 CFR Part 11 audit data of a submission.
    /// </summary>
    public class Cfr21AuditData
    {
        public string LogOnName { get; set; }

        public string FullName { get; set; }

        public string WorkstationName { get; set; }

        public string ClientApplicationName { get; set; }

        public string DataSetName { get; set; }

        public string Comment { get; set; }
    }
}
