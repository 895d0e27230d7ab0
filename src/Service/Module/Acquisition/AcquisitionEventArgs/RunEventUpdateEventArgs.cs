using Thermo.Xcalibur.Common.Models.Experiment;
using Thermo.Xcalibur.Common.Models.Experiment.Constants;
using Thermo.Xcalibur.Common.Models.Experiment.Events;

namespace Thermo.Xcalibur.Service.Module.Acquisition.AcquisitionEventArgs
{
    /// <summary>
    /// Class RunEventUpdateEventArgs.
    /// </summary>
    public sealed class RunEventUpdateEventArgs : ExperimentAcqRunEventNotifyEventArgs
    {
        /// <summary>
        /// Gets or sets the acq instrument message.
        /// </summary>
        /// <value>The acq instrument message.</value>
        public ThermoFisher.Foundation.Acquisition.InstrumentMessage AcqInstrumentMessage { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RunEventUpdateEventArgs"/> class.
        /// </summary>
        /// <param name="jobId">The job id.</param>
        /// <param name="runEvent">The run event.</param>
        public RunEventUpdateEventArgs(string jobId, AcquisitionRunEvent runEvent) : base(jobId, runEvent)
        {
        }
    }
}
