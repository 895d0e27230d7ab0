namespace Thermo.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// The acquisition settings of an experiment.
    /// </summary>
    public class AcquisitionSettings
    {
        /// <summary>
        /// Gets or sets the start row number.
        /// </summary>
        public int StartRowNumber { get; set; } = 1;

        /// <summary>
        /// Gets or sets the end row number.
        /// </summary>
        public int EndRowNumber { get; set; }

        /// <summary>
        /// Gets or sets the startup instrument method.
        /// </summary>
        public string StartupInstrumentMethod { get; set; }

        /// <summary>
        /// Gets or sets the shutdown instrument method.
        /// </summary>
        public string ShutdownInstrumentMethod { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the system option that selects the device operating mode.
        /// </summary>
        public int SystemPowerScheme { get; set; }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Gets or sets the index of the selected named instrument configuration.
        /// </summary>
        public int NamedInstConfgSelectedIndex { get; set; }

        /// <summary>
        /// Gets or sets the acquisition devices.
        /// </summary>
        public string[] AcquisitionDevices { get; set; } = new string[0];

        /// <summary>
        /// Gets or sets a value indicating whether AcquireX submitted the sequence.
        /// </summary>
        public bool IsAcquireXSubmission { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the qualitative processing runs.
        /// </summary>
        public bool UseQualitativeProcess { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the quantitative processing runs.
        /// </summary>
        public bool UseQuantitativeProcess { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether reports are generated.
        /// </summary>
        public bool GenerateReports { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the programs run.
        /// </summary>
        public bool UsePrograms { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the quantitative summary runs.
        /// </summary>
        public bool UseQuantitativeSummaryProcess { get; set; }

        /// <summary>
        /// Gets or sets the pre acquisition program.
        /// </summary>
        public string PreAcquisitionProgram { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether the pre acquisition program runs synchronously.
        /// </summary>
        public bool PreAcquisitionSynchronous { get; set; }

        /// <summary>
        /// Gets or sets the post acquisition program.
        /// </summary>
        public string PostAcquisitionProgram { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether the post acquisition program runs synchronously.
        /// </summary>
        public bool PostAcquisitionSynchronous { get; set; }
    }

    /// <summary>
    /// The 21 CFR Part 11 audit data of a submission.
    /// </summary>
    public class Cfr21AuditData
    {
        /// <summary>
        /// Gets or sets the log on name.
        /// </summary>
        public string LogOnName { get; set; }

        /// <summary>
        /// Gets or sets the full name.
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Gets or sets the workstation name.
        /// </summary>
        public string WorkstationName { get; set; }

        /// <summary>
        /// Gets or sets the client application name.
        /// </summary>
        public string ClientApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the data set name.
        /// </summary>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        public string Comment { get; set; }
    }
}
