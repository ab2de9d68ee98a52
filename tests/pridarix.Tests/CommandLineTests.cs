/*
 * Tests three command-line helpers: ReAdd on a list, splitting a raw command line into arguments,
 * and CommandLineAutorun running a verb on an attributed class. Each test calls the library
 * directly and compares the result with literal values.
 */
using System;
using System.Collections.Generic;
using Belmeto;
using Belmeto.CommandLine;
using Xunit;

namespace pridarix.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ReAddStoresTheEqualEntryInItsSlot()
        {
            // entry equals list[0] but is a separate instance, so Assert.Same shows that ReAdd put
            // it into the existing slot. The unmatched 3.0 goes on the end.
            var entry = new Version(1, 0);
            var list = new List<Version> { new Version(1, 0), new Version(2, 0) };
            list.ReAdd(entry);
            list.ReAdd(new Version(3, 0));
            Assert.Same(entry, list[0]);
            Assert.Equal(new[] { entry, new Version(2, 0), new Version(3, 0) }, list);
        }

        /// <summary>
        /// Quotes keep spaces together and a backslash-escaped quote becomes a literal quote. An
        /// empty pair gives an empty argument, and quoted text joins its neighbour, so a"b c" gives
        /// "ab c". Blank or null input gives no arguments.
        /// </summary>
        [Theory]
        [InlineData("\"/a b/x.exe\"  start \"say \\\"hi\\\"\"", new[] { "/a b/x.exe", "start", "say \"hi\"" })]
        [InlineData("x.exe\tstart  \"\" a\"b c\"", new[] { "x.exe", "start", "", "ab c" })]
        [InlineData("   ", new string[0])]
        [InlineData(null, new string[0])]
        public void SplitKeepsQuotedPathsTogether(string commandLine, string[] expected)
        {
            Assert.Equal(expected, CommandLineParser.Split(commandLine));
        }

        /// <summary>
        /// The second verb is hidden, yet the second test case still runs it by name.
        /// </summary>
        [CommandLineVerb("shown")]
        [CommandLineVerb("secret", Hidden = true)]
        private class Probe
        {
            internal static string Seen;

            [CommandLineVerbIdentifier]
            private CommandLineVerbAttribute Verb { get; set; }

            [CommandLineAutorunMethod]
            private void Run(string[] args) => Seen = Verb + ":" + string.Join(",", args);
        }

        /// <summary>
        /// The first case skips the executable and matches SHOWN to "shown" whatever its case. The
        /// second case has no executable, so "secret" is the verb, there are no arguments, and the
        /// result is "secret:".
        /// </summary>
        [Theory]
        [InlineData("x.exe SHOWN a \"b c\"", true, "shown:a,b c")]
        [InlineData("secret", false, "secret:")]
        public void VerbMatchingRunsTheCommand(string commandLine, bool withExecutable, string seen)
        {
            // Seen is static, so it is reset here; otherwise a value left from an earlier case
            // could pass the assertion.
            Probe.Seen = null;
            Assert.True(new CommandLineAutorun(commandLine, withExecutable, typeof(string), typeof(Probe)).Success);
            Assert.Equal(seen, Probe.Seen);
        }
    }
}
