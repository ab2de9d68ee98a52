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
}

namespace pridarix.Server.WS.Services.Pdf
{
    internal class PdfCombineService : IMessageService
    {
        public PdfCombineService(Params args) => throw new NotImplementedException();
        public ResponseBaseMessage Run() => throw new NotImplementedException();
        internal class Params { }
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
