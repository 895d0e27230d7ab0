namespace Thermo.Xcalibur.Service.Module.ViExtension.Clients
{
    /// <summary>
    /// Constants of the instrument extension's listeners.
    /// </summary>
    public static class ListenerConstants
    {
        /// <summary>
        /// The id under which Xcalibur answers the instrument extension's requests.
        /// </summary>
        public const string XCaliburViExtClientId = "XCaliburViExtClient";
    }
}
