namespace Thermo.Xcalibur.Common.Models.Global
{
    /// <summary>
    /// The status of the acquisition.
    /// </summary>
    public struct StatusStruct
    {
        /// <summary>
        /// Gets or sets a value indicating whether the acquisition queue holds sequences.
        /// </summary>
        public bool IsBusy { get; set; }
    }
}
