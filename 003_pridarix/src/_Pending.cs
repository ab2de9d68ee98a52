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
