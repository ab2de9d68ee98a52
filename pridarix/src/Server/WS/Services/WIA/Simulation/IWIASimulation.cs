using Belmeto.Wia.Api;

namespace pridarix.Server.WS.Services.WIA.Simulation
{
    /// <summary>
    /// An external scanning program shown to the page as WIA devices "driver/profile".
    /// </summary>
    public interface IWIASimulation
    {
        string Profile { get; set; }

        DeviceList.Item[] AdditionalDeviceItems();

        /// <summary>
        /// Scans with Profile and returns the full paths of the pages.
        /// </summary>
        string[] Scan();
    }
}
