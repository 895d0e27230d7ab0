using System;

namespace Thermo.Xcalibur.Common.Models
{
    /// <summary>
    /// The hidden injection that closes an AcquireX sequence, so that more injections can be inserted before it.
    /// </summary>
    public static class HiddenInjection
    {
        /// <summary>
        /// The acquisition sample id of the hidden injection.
        /// </summary>
        public static readonly Guid AcquisitionSampleId = new Guid("5e1a7c1d-0000-4000-8000-0000000000ff");
    }
}
