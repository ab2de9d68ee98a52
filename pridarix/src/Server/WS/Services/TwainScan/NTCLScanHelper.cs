/*
 * Empty class with only a parameterless constructor; it holds no state or behavior.
 */
namespace pridarix.Server.WS.Services.TwainScan
{
    class NTCLScanHelper
    {
        public NTCLScanHelper()
        {
        }
    }
}
