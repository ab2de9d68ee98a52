/*
 * Runs the program's commands through CommandLineAutorun as a real command line would, then checks
 * their effects: an error log entry, a toast log line, and an Excel export of the configuration
 * properties. It also checks that two assemblies share a build configuration. Separate tests move
 * CellRef addresses step by step and check that the sheet helper keeps cells and rows in order.
 * Run puts a fixed executable name in front, so each argument string is read as a verb followed by
 * its arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Belmeto;
using Belmeto.CommandLine;
using Belmeto.Configuration.Application;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Dms.Common.Office.Excel.Helper;
using log4net.Appender;
using log4net.Core;
using pridarix.Commands;
using pridarix.Commands.Utilities;
using pridarix.Setup;
using Xunit;

namespace pridarix.Tests
{
    public class CommandTests
    {
        // Program's command types (004 Program.Main).
        private static readonly Type[] Commands =
        {
            typeof(TrayTestCommand), typeof(ErrorTestCommand), typeof(InstallCommand), typeof(UninstallCommand),
            typeof(ReinstallCommand), typeof(UninstallAndStopCommand), typeof(ReinstallAndStopCommand),
            typeof(ExportPropsCommand), typeof(CloseCommand), typeof(StartCommand), typeof(StartInstalledCommand)
        };

        /// <summary>
        /// Because withExecutable is true, the first token is skipped and the verb comes next. The
        /// result is the autorun's Success flag.
        /// </summary>
        internal static bool Run(string args) => new CommandLineAutorun("fdserver.exe " + args, true, Commands).Success;

        /// <summary>
        /// Empty input, the help switch and an unknown verb all end without running a command, so
        /// Success stays false.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/?")]
        [InlineData("nosuchverb")]
        public void UsageLeavesSuccessFalse(string args) => Assert.False(Run(args));

        [Fact]
        public void BuildConfigurationsMustMatch()
        {
            // A dynamic assembly marked with an AssemblyConfigurationAttribute of "Other" gives a
            // type whose build configuration differs from the real assemblies'.
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Other"), AssemblyBuilderAccess.Run);
            builder.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(AssemblyConfigurationAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "Other" }));
            var other = builder.DefineDynamicModule("Other").DefineType("T").CreateType();
            // Two real assemblies from the same build pass, while the dynamic type must throw
            // DevException.
            AssemblyHelper.AssertSameBuildConfiguration(typeof(InstallHelper), typeof(CommandLineParser));
            Assert.Throws<DevException>(() => AssemblyHelper.AssertSameBuildConfiguration(typeof(InstallHelper), other));
        }

        [Fact]
        public void ErrorLogsTheTestException()
        {
            var appender = new MemoryAppender();
            // BasicConfigurator attaches the memory appender to the root logger. It is removed
            // again before the assertion so later tests stop writing to it.
            log4net.Config.BasicConfigurator.Configure(appender);
            Assert.True(Run("error"));
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.RemoveAppender(appender);
            Assert.Contains(appender.GetEvents(), e => e.Level == Level.Error && e.RenderedMessage.Contains("Test exception"));
        }

        [Fact]
        public void TrayTestShowsAToast()
        {
            var log = Path.Combine(Path.GetTempPath(), "toasts.log");
            // Counting the existing lines first means the assertion reads only lines added by this
            // run, and it expects exactly one.
            var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            Assert.True(Run("TrayTest"));
            Assert.Contains("PRIDARIX toast test", File.ReadAllLines(log).Skip(before).Single());
        }

        [Fact]
        public void ExportPropsListsTheConfigProperties()
        {
            // The space in the file name checks that the quoted path reaches the command as a
            // single argument.
            var file = Path.Combine(Path.GetTempPath(), "pv props.xlsx");
            Assert.True(Run($"exportprops \"{file}\""));
            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                var strings = doc.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ToArray();
                // Each cell value is read as an index into the shared string table, so every
                // exported cell must be a shared string. Row 0 is the header.
                var rows = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>()
                    .Select(r => r.Elements<Cell>().Select(c => strings[int.Parse(c.CellValue.Text)].InnerText).ToArray()).ToArray();
                Assert.Equal(new[] { "Name", "Category", "Value" }, rows[0]);
                Assert.Contains(new[] { "WiaMode", "WIA", ScanRegConfig.Instance.WiaMode.ToString() }, rows);
                // The row count minus the header must equal the number of ScanRegConfig properties
                // marked with ConfigAttribute: one row per property.
                Assert.Equal(typeof(ScanRegConfig).GetProperties().Count(p => p.IsDefined(typeof(ConfigAttribute))), rows.Length - 1);
            }
            File.Delete(file);
        }

        /// <summary>
        /// Without a file argument the command throws CsException out of Run instead of reporting
        /// failure through Success.
        /// </summary>
        [Fact]
        public void ExportPropsWithoutAFileIsACsException() => Assert.Throws<CsException>(() => Run("exportprops"));

        /// <summary>
        /// Null means the step leaves the grid and must throw. Column A has no left step and row 1
        /// has no up step. Z100000 has no right or down step, which marks Z as the last column and
        /// 100000 as the last row.
        /// </summary>
        [Theory]
        [InlineData("C12", "D12", "B12", "C13", "C11")]
        [InlineData("A1", "B1", null, "A2", null)]
        [InlineData("Z100000", null, "Y100000", null, "Z99999")]
        public void CellRefSteps(string cell, string right, string left, string down, string up)
        {
            var c = CellRef.Parse(cell);
            foreach (var (step, expected) in new (Func<CellRef>, string)[] { (c.NextColumn, right), (c.PrevColumn, left), (c.NextRow, down), (c.PrevRow, up) })
            {
                if (expected == null)
                    Assert.Throws<ArgumentOutOfRangeException>(() => step());
                else
                    Assert.Equal(expected, step().Address);
            }
        }

        /// <summary>
        /// Rejected inputs: a lowercase column, a row written before the column, a two-letter
        /// column, row 0, and a row past 100000.
        /// </summary>
        [Theory]
        [InlineData("a1")]
        [InlineData("1A")]
        [InlineData("AA1")]
        [InlineData("A0")]
        [InlineData("A100001")]
        public void CellRefRejects(string cell) => Assert.ThrowsAny<Exception>(() => CellRef.Parse(cell));

        [Fact]
        public void SetCellKeepsColumnAndRowOrder()
        {
            // Cells are written out of order, and A1 twice. Row 1 must hold each column once, in
            // A, B, C order, and the rows must come out sorted as 1, 2, 3.
            using (var exporter = new ExcelPropExporter("s"))
            {
                foreach (var address in new[] { "C1", "A1", "B1", "A1", "A3", "A2" })
                    exporter.SheetHelper.SetCell(CellRef.Parse(address), address);
                var row = exporter.SheetHelper.GetRow(1);
                Assert.Equal(new[] { "A1", "B1", "C1" }, row.Elements<Cell>().Select(c => c.CellReference.Value));
                Assert.Equal(new uint[] { 1, 2, 3 }, row.Parent.Elements<Row>().Select(r => r.RowIndex.Value));
            }
        }
    }
}
