using System;

namespace Thermo.Xcalibur.Common.Models.Detectors.Events
{
    /// <summary>
    /// Base class of the detector data events.
    /// </summary>
    public abstract class DetectorDataEventArgsBase : EventArgs
    {
    }
}
