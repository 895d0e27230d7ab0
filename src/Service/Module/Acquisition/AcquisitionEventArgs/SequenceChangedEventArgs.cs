using System;

namespace Thermo.Xcalibur.Service.Module.Acquisition.AcquisitionEventArgs
{
    /// <summary>
    /// Class SequenceChangedEventArgs.
    /// </summary>
    public class SequenceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the sequence unique identifier.
        /// </summary>
        /// <value>The sequence unique identifier.</value>
        public Guid SequenceGuid { get; set; }
    }
}
