/*
 * Finds or creates rows and cells in one SheetData and writes typed values into them. SetCell goes
 * through GetCell, which goes through GetRow, so writing to any address creates the missing row
 * and cell in sorted position. String values are first added to the shared string table through
 * ExcelHelper and stored as their index.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Dms.Common.Office.Excel.Helper
{
    public class SheetHelper
    {
        public SheetHelper(ExcelHelper excelHelper, SheetData sheetData)
        {
            ExcelHelper = excelHelper;
            SheetData = sheetData;
        }

        public ExcelHelper ExcelHelper { get; }
        private SheetData SheetData { get; }

        public Cell GetCell(string cellReference)
        {
            return GetCell(CellRef.Parse(cellReference));
        }

        public Cell GetCell(CellRef cellReference)
        {
            var row = GetRow(cellReference.RowIndex);
            return GetCell(row, cellReference);
        }

        public Cell GetCell(Row row, CellRef cellReference)
        {
            // Uses CellRef's StringValue equality, which ignores case and treats a cell with no
            // reference as no match.
            var cell = row.Elements<Cell>().FirstOrDefault(c => cellReference.Equals(c.CellReference));

            if (cell == null)
            {
                Cell refCell = null;

                // Finds the first cell whose reference sorts after the target; the new cell goes
                // before it, or at the end when InsertBefore gets null. Ordinal order matches
                // column order for cells made here, because CellRef columns are one letter and the
                // cells of a row share its digits. For example, "B4" goes between "A4" and "D4".
                foreach (var rowCell in row.Elements<Cell>())
                {
                    if (string.Compare(rowCell.CellReference.Value, cellReference.Address,
                            StringComparison.OrdinalIgnoreCase) <= 0)
                        continue;

                    refCell = rowCell;
                    break;
                }

                cell = new Cell
                       {
                           CellReference = cellReference.Address
                       };

                row.InsertBefore(cell, refCell);
            }

            return cell;
        }

        public Row GetRow(uint rowIndex)
        {
            var row = SheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex == rowIndex);

            // A missing row is inserted before the first row below it (appended when none is), so
            // the rows stay in ascending order.
            if (row == null)
                SheetData.InsertBefore(row = new Row {RowIndex = rowIndex}, SheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex > rowIndex));

            return row;
        }

        public Row GetRow(CellRef cellReference)
        {
            return GetRow(GetRowIndex(cellReference));
        }

        public uint GetRowIndex(string cellReference)
        {
            return GetRowIndex(CellRef.Parse(cellReference));
        }

        public uint GetRowIndex(CellRef cellReference)
        {
            if (cellReference.RowIndex < 1)
                throw new Exception($"cellReference {cellReference} row index is invalid!");

            return cellReference.RowIndex;
        }

        public Cell SetCell(CellRef cellReference, string sharedString)
        {
            // The cell stores the string's index in the shared table as text with type
            // SharedString, so index 2 becomes the value "2".
            return SetCell(cellReference, new CellValue(ExcelHelper.GetTextId(sharedString).ToString()), CellValues.SharedString);
        }

        public Cell SetCell(CellRef cellReference, int value)
        {
            return SetCell(cellReference, new CellValue(value.ToString()), CellValues.Number);
        }

        /// <summary>
        /// Replaces the value and data type of the found or new cell; other attributes such as
        /// StyleIndex stay as they were.
        /// </summary>
        public Cell SetCell(CellRef cellReference, CellValue value, CellValues dataType)
        {
            var cell = GetCell(cellReference);
            cell.CellValue = value;
            cell.DataType = new EnumValue<CellValues>(dataType);

            return cell;
        }
    }
}
