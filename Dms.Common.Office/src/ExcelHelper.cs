/*
 * Finds or adds strings in the workbook's shared string table and tracks whether the table must be
 * written back. The constructor finds the table's part or creates it once. GetTextId may append
 * items, and SaveModifiedParts must run before the document is saved for those items to persist.
 */
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Dms.Common.Office.Excel.Helper
{
    public class ExcelHelper
    {
        private readonly SharedStringTablePart _shareStringPart;
        private bool _shareStringPartChanged;

        public ExcelHelper(SpreadsheetDocument spreadSheet)
        {
            _shareStringPart = spreadSheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().Any()
                                       ? spreadSheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().First()
                                       : spreadSheet.WorkbookPart.AddNewPart<SharedStringTablePart>();
        }

        public int GetTextId(string text)
        {
            return InsertSharedString(text);
        }

        public void SaveModifiedParts()
        {
            if (_shareStringPartChanged)
            {
                _shareStringPart.SharedStringTable.Save();
                _shareStringPartChanged = false;
            }
        }

        /// <summary>
        /// Looks through the items in order for an exact, case-sensitive text match and returns its
        /// zero-based position. If none matches, it appends the text and returns the old item
        /// count. For example, with "Name" and "Size" present, "Size" gives 1 and a new "Date"
        /// gives 2.
        /// </summary>
        private int InsertSharedString(string text)
        {
            if (_shareStringPart.SharedStringTable == null)
                _shareStringPart.SharedStringTable = new SharedStringTable();

            var i = 0;

            foreach (var item in _shareStringPart.SharedStringTable.Elements<SharedStringItem>())
            {
                if (item.InnerText == text)
                    return i;

                i++;
            }

            _shareStringPart.SharedStringTable.AppendChild(new SharedStringItem(new Text(text)));
            _shareStringPartChanged = true;

            return i;
        }
    }
}
