/*
 * Scan simulation driver backed by NAPS2 profiles, registered under the name NAPS2. It offers each
 * NAPS2 profile as an extra device and scans with the profile held in Profile. Scan returns the
 * full paths of the produced image files, or throws.
 */
using System;
using System.Linq;
using Belmeto.Wia.Api;
using Dms.NAPS2;

namespace pridarix.Server.WS.Services.WIA.Simulation.Naps2
{
	[WIASimulator("NAPS2")]
	public class NapsDriver : IWIASimulation
	{
		private const string DriverId = "NAPS2";

        public string Profile { get; set; }

        private readonly Naps2Interop _naps2Interop;

        public NapsDriver()
        {
	        _naps2Interop = new Naps2Interop();
        }

        public DeviceList.Item[] AdditionalDeviceItems()
        {
	        // A '/' in a profile name becomes '-'; for example, profile a/b gives the id
	        // "NAPS2/a-b".
	        return _naps2Interop.ProfileNames
		        .Select(name => new DeviceList.Item(
			        $"NAPS2/{name.Replace("/", "-")}", "@" + name))
		        .ToArray();
        }
        
		public string[] Scan()
		{
			var result = _naps2Interop.Scan(Profile);

			if (!result.Success)
			{
				throw new Exception(result.Error ?? "Scan error");
			}
			else if (result.Error != null)
			{
				throw new Exception(result.Error);
			}
			else if (result.ImageFiles.Length == 0)
			{
				throw new Exception("Canceled");
			}

			return result.ImageFiles.Select(fi => fi.FullName).ToArray();
		}
    }
}
