using System;
using System.Collections.Generic;
using Thermo.Xcalibur.Common.Models.SequenceData.Models;

namespace Thermo.Xcalibur.Common.Models.SequenceData.Events
{
    /// <summary>
    /// The sequences of the acquisition queue changed.
    /// </summary>
    public class SequenceListChangedEventArgs : SequenceDataEventArgsBase
    {
        /// <summary>
        /// Gets or sets the ids of the sequences in the queue.
        /// </summary>
        public Guid[] SequenceIds { get; set; }

        /// <summary>
        /// Gets or sets the information of each sequence in the queue.
        /// </summary>
        public IList<(Guid, AcquisitionSequenceInfo)> sequenceInfoList { get; set; }
    }

    /// <summary>
    /// The samples of a sequence changed.
    /// </summary>
    public class SampleChangedEventArgs : SequenceDataEventArgsBase
    {
        /// <summary>
        /// Gets or sets the sequence identifier.
        /// </summary>
        public Guid SequenceGuid { get; set; }

        /// <summary>
        /// Gets or sets the acquisition sequence info.
        /// </summary>
        public AcquisitionSequenceInfo AcqSequenceInfo { get; set; }
    }
}
