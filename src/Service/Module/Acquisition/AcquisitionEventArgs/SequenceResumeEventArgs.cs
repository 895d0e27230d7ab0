using System;

namespace Thermo.Xcalibur.Service.Module.Acquisition.AcquisitionEventArgs
{
    /// <summary>
    /// Class SequenceResumeEventArgs.
    /// </summary>
    public sealed class SequenceResumeEventArgs : EventArgs
    {
    }
}
