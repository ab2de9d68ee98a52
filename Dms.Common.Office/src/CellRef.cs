/*
 * Represents a single-letter cell address such as "C7": its column letter, its 1-based column
 * number, its row, and the addresses next to it. Every instance, whether parsed or built directly,
 * passes through the constructor, so each one has a column from A to Z and a row from 1 to 100000.
 * Address joins the column and row, and equality against strings and StringValue compares Address
 * without regard to case.
 */
using System;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;

namespace Dms.Common.Office.Excel.Helper
{
    public class CellRef : IEquatable<StringValue>, IEquatable<string>
    {
        /// <summary>
        /// Matches only upper-case letters followed by digits, so "c7" fails to match. "AA1" and
        /// "A0" match, but the constructor rejects them.
        /// </summary>
        private static readonly Regex CellReferenceRx = new Regex("^([A-Z]+)([0-9]+)$");

        private static readonly Regex ColumnRx = new Regex("^([A-Z]{1})$");

        public string Column { get; }
        public uint RowIndex { get; }

        public CellRef(string column, uint rowIndex)
        {
            if (!ColumnRx.IsMatch(column))
                throw new ArgumentOutOfRangeException("column", "Invalid cell reference column: " + column);

            if (rowIndex < 1 || rowIndex > 100000)
                throw new ArgumentOutOfRangeException("rowIndex", $"Row index ({rowIndex}) is out of range!");

            if (column.Length != 1)
                throw new ArgumentOutOfRangeException("Column is out of range: " + column);

            // Turns the letter into its column number by character code: 'A' (65) gives 1 and 'C'
            // (67) gives 3.
            var colNum = column[0] - 64;
            if (colNum < 1 || colNum > 26)
                throw new ArgumentOutOfRangeException("Column (" + column + ") must be A-Z!");

            Column = column;
            RowIndex = rowIndex;
            Address = $"{Column}{RowIndex}";
            ColNum = colNum;
        }

        public int ColNum { get; }

        public string Address { get; }

        public bool Equals(StringValue other)
        {
            // A null StringValue passes a null string here, and that never equals the non-empty
            // Address.
            return Address.Equals(other?.Value, StringComparison.InvariantCultureIgnoreCase);
        }

        public bool Equals(string other)
        {
            return Address.Equals(other, StringComparison.InvariantCultureIgnoreCase);
        }

        public override string ToString()
        {
            return Address;
        }

        /// <summary>
        /// The neighbour methods build through Create(int, uint). Stepping past Z, before A, or
        /// above row 1 throws ArgumentOutOfRangeException instead of wrapping around.
        /// </summary>
        public CellRef NextColumn()
        {
            return Create(ColNum + 1, RowIndex);
        }

        public CellRef PrevColumn()
        {
            return Create(ColNum - 1, RowIndex);
        }

        public CellRef NextRow()
        {
            return Create(ColNum, RowIndex + 1);
        }

        public CellRef PrevRow()
        {
            return Create(ColNum, RowIndex - 1);
        }

        public static CellRef Create(string cellReference)
        {
            return Parse(cellReference);
        }

        public static CellRef Create(string column, uint rowIndex)
        {
            return new CellRef(column, rowIndex);
        }

        public static CellRef Create(int colnum, uint rowIndex)
        {
            if (colnum < 1 || colnum > 26)
                throw new ArgumentOutOfRangeException($"Column ({colnum}) must be 1-26!");

            return new CellRef(Convert.ToChar(colnum + 64).ToString(), rowIndex);
        }

        public static CellRef Parse(string cellReference)
        {
            if(!TryParse(cellReference, out var cellRef))
                throw new Exception($"Cell reference {cellReference} can not parsed!");

            return cellRef;
        }

        /// <summary>
        /// Returns false only when the text does not match the pattern. Matched text that breaks
        /// the constructor's limits, such as "AA1", throws. A digit run too large for uint makes
        /// uint.Parse throw.
        /// </summary>
        public static bool TryParse(string cellReference, out CellRef cellRef)
        {
            cellRef = null;

            var match = CellReferenceRx.Match(cellReference);

            if (!match.Success) return false;

            var column = match.Groups[1].Value;
            var row = uint.Parse(match.Groups[2].Value);

            cellRef = new CellRef(column, row);

            return true;
        }
    }
}
