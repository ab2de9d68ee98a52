// Stand-in for the commercial IronBarCode.dll: one barcode found, with the page (file) it is on.
namespace IronBarCode
{
    public class PagedBarcodeResult
    {
        public PagedBarcodeResult(BarcodeEncoding barcodeType, string value, int pageNumber)
        {
            BarcodeType = barcodeType;
            Value = value;
            PageNumber = pageNumber;
        }

        public BarcodeEncoding BarcodeType { get; }

        public string Value { get; }

        /// <summary>1 for the first file given, 2 for the second, ...</summary>
        public int PageNumber { get; }
    }
}
