using System;

namespace Thermo.Xcalibur.Common.Models.SequenceData
{
    /// <summary>
    /// Base class of the events of the sequence data monitor.
    /// </summary>
    public abstract class SequenceDataEventArgsBase : EventArgs
    {
    }
}
