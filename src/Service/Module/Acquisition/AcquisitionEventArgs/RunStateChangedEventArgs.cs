using System;
using Thermo.Xcalibur.Common.Models.Experiment.Constants;

namespace Thermo.Xcalibur.Service.Module.Acquisition.AcquisitionEventArgs
{
    /// <summary>
    /// Class RunStateChangedEventArgs.
    /// </summary>
    public sealed class RunStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the state of the acq run.
        /// </summary>
        /// <value>The state of the acq run.</value>
        public AcqusitionRunState AcqRunState { get; set; }

        /// <summary>
        /// Gets or sets the sequence identifier.
        /// </summary>
        /// <value>The sequence identifier.</value>
        public Guid SequenceId { get; set; }

        /// <summary>
        /// Gets or sets the sample identifier.
        /// </summary>
        /// <value>The sample identifier.</value>
        public Guid SampleId { get; set; }

        /// <summary>
        /// Gets or sets the acq run state alias.
        /// </summary>
        /// <value>The acq run state alias.</value>
        public string AcqRunStateAlias { get; set; }
    }
}
