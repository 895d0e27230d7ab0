using System;
using System.Collections.Generic;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace Thermo.Xcalibur.Service.Module.Acquisition.Interfaces
{
    /// <summary>
    /// Sequence file metadata plus its samples. SequenceFileName has no setter here, so it changes
    /// only through SetSequenceFileName. Samples has only a getter, so callers can edit the list's
    /// contents but cannot swap in another list. Cloning goes through IDeepCloneable.
    /// </summary>
    public interface ISequenceData : IDeepCloneable<ISequenceData>
    {
        /// <summary>
        /// Gets the sequence name and path.
        /// </summary>
        string SequenceFileName { get; }

        /// <summary>
        /// The sequence description.
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// The number of times the sequence has been saved
        /// This also determines the version number of the raw file
        /// </summary>
        int NumberofSaves { get; set; }

        /// <summary>
        /// Gets the created date.
        /// </summary>
        DateTime CreatedDate { get; set; }

        /// <summary>
        /// Gets the last modified date.
        /// </summary>
        DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Gets the last saved by.
        /// </summary>
        string LastSavedby { get; set; }

        /// <summary>
        /// The sequence data
        /// </summary>
        ISequenceInfo Info { get; set; }

        /// <summary>
        /// The sequence samples.
        /// </summary>
        IList<SampleInformation> Samples { get; }

        /// <summary>
        /// Sets the name of the sequence file
        /// </summary>
        /// <param name="fileName">File name.</param>
        void SetSequenceFileName(string fileName);
    }
}
