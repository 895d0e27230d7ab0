namespace Thermo.Xcalibur.Service.Module.Acquisition.Constants
{
    /// <summary>
    /// Class AcquisitionServiceStrings.
    /// </summary>
    internal static class AcquisitionServiceStrings
    {
        /// <summary>
        /// The acqusition service name
        /// </summary>
        public const string AcqusitionServiceName = "ThermoFisher.Foundation.AcquisitionService";
    }
}
