// Placeholders until the certificate, update, WIA, PDF and TWAIN issues land (replaced then).
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Dms.AutoUpdate.FeedStoreTransport;
using Dms.Common.CSProtocol;
using Dms.Common.CSProtocol.WS;


namespace pridarix.Utilities
{
    public static class RegTools
    {
        public static void OpenRegistryEditor(string key, Microsoft.Win32.RegistryHive hive, Action<System.Diagnostics.Process> callback) => throw new NotImplementedException();
    }
}

namespace pridarix.Utilities.Imaging
{
    public static class Thumbnail
    {
        public static Image ResizeImage(Image image, int width, int height, bool enlarge) => throw new NotImplementedException();
    }
}

namespace pridarix.Server.WS.Services.TwainScan.ntclscan
{
    internal class ScanWrapper
    {
        public ScanWrapper(Version clientVersion, string transportUid, int preferredUploadIndex) => throw new NotImplementedException();
        public string sFDelete, sColor, sRes, proproot, tenant, serverPath, sessionId, ScanStatus, UploadResult, UploadThumbResult, fileNamePdf;
        public void startScan() => throw new NotImplementedException();
    }
}
