using System.Collections.Generic;
using ThermoFisher.Foundation.Data;

namespace Thermo.Xcalibur.Common.Models.Experiment
{
    /// <summary>
    /// An experiment submitted for acquisition.
    /// </summary>
    public interface IExperiment
    {
        /// <summary>
        /// Gets the injections, in row order.
        /// </summary>
        IList<Injection> Injections { get; }

        /// <summary>
        /// Gets the acquisition settings.
        /// </summary>
        AcquisitionSettings Settings { get; }

        /// <summary>
        /// Gets the audit data of the submission.
        /// </summary>
        Cfr21AuditData AuditData { get; }

        /// <summary>
        /// Gets the name of the experiment.
        /// </summary>
        string ExperimentName { get; }

        /// <summary>
        /// Gets the folder the experiment's data is stored in.
        /// </summary>
        string StorageFolder { get; }

        /// <summary>
        /// Gets the folder of the experiment file.
        /// </summary>
        string ExperimentPath { get; }

        /// <summary>
        /// Gets the name of the selected tray.
        /// </summary>
        string SelectedTrayName { get; }

        /// <summary>
        /// Gets the 20 user labels; label 19 holds the capability information.
        /// </summary>
        string[] UserLabel { get; }

        /// <summary>
        /// Gets the bracketing of the sequence.
        /// </summary>
        BracketType Bracket { get; }
    }
}
