/*
 * Writes a header row of Name, Category and Value, then one row for each public instance property
 * of ScanRegConfig that carries ConfigAttribute. The workbook is saved to the path given as the
 * first argument.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using pridarix.Setup;
using Belmeto.CommandLine;
using Dms.Common.Office.Excel.Helper;

namespace pridarix.Commands.Utilities
{
    /// <summary>
    /// Writes the scanner settings (ScanRegConfig's registry-backed properties) into a workbook:
    /// name, category and current value per row.
    /// </summary>
    [CommandLineManager(Hidden = true, ApplicationName = "Export properties")]
    [CommandLineVerb("exportprops")]
    public class ExportPropsCommand
    {
        [CommandLineAutorunMethod]
        private void Run(string[] args)
        {
            // A missing or blank path stops here, before any workbook is created.
            if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
                throw new CsException("Usage: exportprops <file.xlsx>");

            using (var exporter = new ExcelPropExporter("ScanRegConfig"))
            {
                var sheet = exporter.SheetHelper;
                var row = CellRef.Create("A1");
                sheet.SetCell(row, "Name");
                sheet.SetCell(row.NextColumn(), "Category");
                sheet.SetCell(row.NextColumn().NextColumn(), "Value");

                var props = typeof(ScanRegConfig).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => p.IsDefined(typeof(ConfigAttribute), false));
                foreach (var prop in props)
                {
                    // Moving down first keeps the header in row 1, so the first property lands in
                    // A2, B2 and C2.
                    row = row.NextRow();
                    sheet.SetCell(row, prop.Name);
                    sheet.SetCell(row.NextColumn(), prop.GetCustomAttribute<CategoryAttribute>()?.Category ?? "");
                    // A property without a category, or with a null value, gets an empty cell.
                    sheet.SetCell(row.NextColumn().NextColumn(), prop.GetValue(ScanRegConfig.Instance)?.ToString() ?? "");
                }
                exporter.Save(args[0]);
            }
        }
    }
}
