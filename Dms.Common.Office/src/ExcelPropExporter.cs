/*
 * Builds a one-sheet workbook in a temporary file and exposes SheetHelper for writing cells into
 * it. The constructor sets up, in order, the workbook and its sheet entry, the worksheet, a
 * stylesheet and column widths. It then creates the shared string helper and the sheet helper over
 * the same SheetData. Save writes the shared strings, saves and closes the document, and copies
 * the temporary file to the target path. Dispose releases the document and the temporary file.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Belmeto;

namespace Dms.Common.Office.Excel.Helper
{
    public class ExcelPropExporter : IDisposable
    {
        private readonly TempFile _tmpFile;
        private readonly SpreadsheetDocument _doc;
        private readonly WorkbookPart _workbookPart;
        private readonly WorksheetPart _worksheetPart;
        private readonly ExcelHelper _helper;

        public readonly SheetHelper SheetHelper;

        public ExcelPropExporter(string sheetName)
        {
            _tmpFile = new TempFile();

            _doc = SpreadsheetDocument.Create(_tmpFile.FileName, SpreadsheetDocumentType.Workbook);
            _workbookPart = _doc.AddWorkbookPart();

            var workbook = new Workbook();
            _worksheetPart = _workbookPart.AddNewPart<WorksheetPart>();
            var sheets = new Sheets();
            // Id is the relationship id of the worksheet part; the sheet entry uses it to find its
            // worksheet.
            var sheet = new Sheet
            {
                Id = _doc.WorkbookPart.GetIdOfPart(_worksheetPart),
                SheetId = 1,
                Name = sheetName
            };

            sheets.AppendChild(sheet);
            workbook.AppendChild(sheets);
            _workbookPart.Workbook = workbook;

            CreateStyles(_workbookPart.AddNewPart<WorkbookStylesPart>());

            var sheetData = new SheetData();
            _worksheetPart.Worksheet = new Worksheet(sheetData);

            InitColumns();

            _helper = new ExcelHelper(_doc);

            SheetHelper = new SheetHelper(_helper, sheetData);
        }

        /// <summary>
        /// Fills 0 and 1 are the none and gray125 patterns that spreadsheet applications expect
        /// first, and the solid fills follow at 2 to 6. Cell format 0 is the default, and formats
        /// 1, 2 and 3 use fills 4, 5 and 6. A cell with StyleIndex 1 to 3 therefore gets one of
        /// those backgrounds.
        /// </summary>
        private void CreateStyles(WorkbookStylesPart workbookStylesPart)
        {
            workbookStylesPart.Stylesheet = new Stylesheet(new OpenXmlElement[] {
                new Fonts(new Font()),
                new Fills(new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.None } }, new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.Gray125 } }, new Fill(new PatternFill(new ForegroundColor() { Rgb = new HexBinaryValue() { Value = "FFC6EFCE" } }) { PatternType = PatternValues.Solid }), new Fill(new PatternFill(new ForegroundColor() { Rgb = new HexBinaryValue() { Value = "FFFFC7CE" } }) { PatternType = PatternValues.Solid }), new Fill(new PatternFill(new ForegroundColor() { Rgb = new HexBinaryValue() { Value = "FFFFEB9C" } }) { PatternType = PatternValues.Solid }), new Fill(new PatternFill(new ForegroundColor() { Rgb = new HexBinaryValue() { Value = "FFFFF2FC" } }) { PatternType = PatternValues.Solid }), new Fill(new PatternFill(new ForegroundColor() { Rgb = new HexBinaryValue() { Value = "ffe5ffec" } }) { PatternType = PatternValues.Solid })),
                new Borders(new Border()),
                new CellStyleFormats(new CellFormat()),
                new CellFormats(new CellFormat(), new CellFormat(){FillId = 4}, new CellFormat(){FillId = 5 }, new CellFormat(){FillId = 6 })
            });
        }

        private void InitColumns()
        {
            // The worksheet was just created with only SheetData, so Columns is inserted at
            // position 0. This puts it ahead of SheetData, as the worksheet schema requires.
            var columns = _worksheetPart.Worksheet.GetFirstChild<Columns>();

            if (columns == null)
            {
                columns = new Columns();
                _worksheetPart.Worksheet.InsertAt(columns, 0);
            }

            var columnA = new Column()
            {
                Min = 1,
                Max = 1,
                Width = 40d,
                CustomWidth = true
            };

            columns.AppendChild(columnA);

            // Column B has no entry and keeps the default width.
            var columnsCToE = new Column()
            {
                Min = 3,
                Max = 5,
                Width = 60d,
                CustomWidth = true
            };

            columns.AppendChild(columnsCToE);
        }

        /// <summary>
        /// Shared strings are written first so the saved package holds every string that cells
        /// refer to by index.
        /// </summary>
        private void Close()
        {
            _helper.SaveModifiedParts();
            _workbookPart.Workbook.Save();
            _doc.Save();
            _doc.Close();
        }

        public void Save(string outputFile)
        {
            // The document is closed before the copy so that the temporary file holds the complete
            // package.
            Close();

            System.IO.File.Copy(_tmpFile.FileName, outputFile, true);
        }

        public void Dispose()
        {
            _doc?.Dispose();
            _tmpFile?.Dispose();
        }
    }
}
