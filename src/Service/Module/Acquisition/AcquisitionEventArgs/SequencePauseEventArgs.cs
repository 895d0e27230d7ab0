using System;

namespace Thermo.Xcalibur.Service.Module.Acquisition.AcquisitionEventArgs
{
    /// <summary>
    /// Class SequencePauseEventArgs.
    /// </summary>
    public sealed class SequencePauseEventArgs : EventArgs
    {
    }
}
