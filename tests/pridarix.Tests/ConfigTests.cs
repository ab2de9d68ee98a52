/*
 * Checks that ConfigAttribute copies property values to and from the current user's registry under
 * ConfigHelper.ConfigRoot. Also checks how Address chooses a server URL and builds page URLs from
 * it. The registry test writes real values and removes them in its finally block.
 */
using System;
using Dms.Common.Server;
using Microsoft.Win32;
using pridarix.Setup;
using Xunit;

namespace pridarix.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Each property maps to a registry value name and kind. Wrong pairs a string property with
        /// DWord so that writing it fails.
        /// </summary>
        private class Probe
        {
            [Config("PvFlag", RegistryValueKind.DWord)] public bool Flag { get; set; }
            [Config("PvDay", RegistryValueKind.DWord)] public DayOfWeek Day { get; set; }
            [Config("PvText")] public string Text { get; set; }
            [Config("PvWrong", RegistryValueKind.DWord)] public string Wrong { get; set; }
        }

        /// <summary>
        /// Returns null when either the key or the value is missing.
        /// </summary>
        private static object Raw(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ConfigHelper.ConfigRoot))
                return key?.GetValue(name);
        }

        [Fact]
        public void ConfigWritesAndReadsTheRegistry()
        {
            var written = new Probe { Flag = true, Day = DayOfWeek.Friday, Text = "x y" };
            var read = new Probe();
            try
            {
                foreach (var name in new[] { "Flag", "Day", "Text" })
                {
                    var p = typeof(Probe).GetProperty(name);
                    // The first write returns true. Passing true straight after the write returns
                    // false, and the read then fills the empty Probe.
                    Assert.True(ConfigAttribute.WriteRegistryFromPropertyValue(p, written, false));
                    Assert.False(ConfigAttribute.WriteRegistryFromPropertyValue(p, written, true));
                    Assert.True(ConfigAttribute.SetPropertyValue(p, read));
                }
                // As DWord, bool true is stored as 1 and DayOfWeek.Friday as 5; the string is
                // stored unchanged.
                Assert.Equal(new object[] { 1, 5, "x y" }, new[] { Raw("PvFlag"), Raw("PvDay"), Raw("PvText") });
                Assert.Equal((true, DayOfWeek.Friday, "x y"), (read.Flag, read.Day, read.Text));

                // Writing a null string removes the value, so Raw returns null afterwards.
                written.Text = null;
                ConfigAttribute.WriteRegistryFromPropertyValue(typeof(Probe).GetProperty("Text"), written, false);
                Assert.Null(Raw("PvText"));
                written.Wrong = "s";
                Assert.ThrowsAny<Exception>(() => ConfigAttribute.WriteRegistryFromPropertyValue(typeof(Probe).GetProperty("Wrong"), written, false));
            }
            finally
            {
                // Writing null removes each value the test created, so the next run starts without
                // them.
                foreach (var name in new[] { "PvFlag", "PvDay", "PvText" })
                    ConfigHelper.SetValue(name, null, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// The path is kept up to and including its t- segment, doubled slashes collapse, and the
        /// query and fragment are dropped. A given tenant becomes t-tenant and replaces docs or an
        /// old tenant. A leading slash on the page is ignored, and a server that cannot be parsed
        /// falls back to the setup URL.
        /// </summary>
        [Theory]
        [InlineData("http://h:1//t-ab_1//docs/x?q=1#f", null, "/p.php", "http://h:1/t-ab_1/p.php")]
        [InlineData("http://h:1/docs/", "acme", "a/b.php", "http://h:1/t-acme/a/b.php")]
        [InlineData("http://h:1/t-old/", "new", "p", "http://h:1/t-new/p")]
        [InlineData("http://[bad", null, "p", "http://best:2/p")]
        public void AddressBuildsPageUrls(string server, string tenant, string page, string expected)
        {
            // Address has a non-public constructor, so Activator creates it with nonPublic set to
            // true.
            var address = (Address)Activator.CreateInstance(typeof(Address), true);
            address.SetupRegistryServerUrl = "http://best:2/";
            Assert.Equal(expected, address.GetPageUriBuilder(page, tenant, server).Uri.ToString());
        }

        [Fact]
        public void AddressPrefersHelperThenPersistentThenSetup()
        {
            var address = (Address)Activator.CreateInstance(typeof(Address), true);
            address.SetupRegistryServerUrl = "http://setup/x";
            // The setup URL is cut down to scheme and host, while the persistent URL keeps its t-
            // segment.
            Assert.Equal("http://setup/", address.BestServerUrl);
            address.PersistentHelperServerUrl = "http://persistent/t-a/b";
            Assert.Equal("http://persistent/t-a/", address.BestServerUrl);
            // A helper URL that cannot be parsed is ignored, so the persistent URL still wins; a
            // valid helper URL then takes priority.
            address.HelperServerUrl = "not a url";
            Assert.Equal("http://persistent/t-a/", address.BestServerUrl);
            address.HelperServerUrl = "http://helper:8/";
            Assert.Equal("http://helper:8/", address.BestServerUrl);
        }
    }
}
