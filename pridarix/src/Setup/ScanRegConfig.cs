/*
 * Keeps one shared set of settings that are loaded from and saved to the registry through
 * ConfigAttribute, acting on the properties found by reflection to carry that attribute. The
 * single instance reads every setting when it is first created. After that, each setter raises
 * PropertyChanged, and a handler writes that one setting back. The nine string slots are also
 * offered together as a numbered dictionary. The registry editor can be opened on the settings
 * key, with a reload after it closes, and settings are logged as JSON whenever they are read or
 * written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Dms.Common;
using pridarix.Utilities;
using pridarix.Utilities.Barcode;
using Microsoft.Win32;
using Newtonsoft.Json;
using LogManager = log4net.LogManager;

namespace pridarix.Setup
{
    /// <summary>
    /// Opt-in serialization means only the [JsonProperty] members appear in the JSON log lines, so
    /// Slots and the event are left out.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal class ScanRegConfig : INotifyPropertyChanged
    {
        private static ScanRegConfig _instance;

        public static ScanRegConfig Instance
        {
            // Created on first access, which is the only time the private constructor runs and the
            // load-and-subscribe setup happens.
            get { return _instance ?? (_instance = new ScanRegConfig()); }
        }

        private ScanRegConfig()
        {
            var userDomain = Environment.GetEnvironmentVariable("USERDOMAIN");
            // The field is set directly, before ReadConfig runs, so it raises no change
            // notification.
            if (userDomain == "VALBENO" || userDomain == "MATRIX") _useDevWebServer = true;
            // The save handler is attached only after this call, and no other subscriber can exist
            // yet, so this first load writes nothing back to the registry.
            ReadConfig();
            // From now on each changed setting is written back; "Slots" only mirrors the slots.
            PropertyChanged += (sender, e) => { if (e.PropertyName != "Slots") Save(e.PropertyName); };
        }

        bool _useDevWebServer;

        private string _browserName;

        [JsonProperty("useDevWebServer")]
        [Config("UseDevWebServer", RegistryValueKind.DWord)]
        public bool UseDevWebServer
        {
            get { return _useDevWebServer; }
            set
            {
                if (_useDevWebServer != value)
                {
                    _useDevWebServer = value;
                    OnPropertyChanged("UseDevWebServer");
                }
            }
        }

        [JsonProperty("browserName")]
        [Config("BrowserName", RegistryValueKind.ExpandString)]
        public string BrowserName
        {
            get { return _browserName; }
            set
            {
                // A null value is compared like any other, so setting null over null raises
                // nothing.
                if (_browserName != value)
                {
                    _browserName = value;
                    OnPropertyChanged("BrowserName");
                }
            }
        }

        private WiaEnabled _wiaMode;

        [Category("WIA")]
        [JsonProperty("wiaMode")]
        [Config("WIAMode", RegistryValueKind.DWord, DefaultValue = 2)]
        public WiaEnabled WiaMode
        {
            get { return _wiaMode; }
            set { if (_wiaMode != value) { _wiaMode = value; OnPropertyChanged("WiaMode"); } }
        }

        private string _slot1;
        private string _slot2;
        private string _slot3;
        private string _slot4;
        private string _slot5;
        private string _slot6;
        private string _slot7;
        private string _slot8;
        private string _slot9;

        [JsonProperty("slot1")]
        [Config("Slot1", RegistryValueKind.String)]
        public string Slot1 { get { return _slot1; } set { if (string.Equals(_slot1, value, StringComparison.Ordinal)) return; _slot1 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot1"); } }

        [JsonProperty("slot2")]
        [Config("Slot2", RegistryValueKind.String)]
        public string Slot2 { get { return _slot2; } set { if (string.Equals(_slot2, value, StringComparison.Ordinal)) return; _slot2 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot2"); } }

        [JsonProperty("slot3")]
        [Config("Slot3", RegistryValueKind.String)]
        public string Slot3 { get { return _slot3; } set { if (string.Equals(_slot3, value, StringComparison.Ordinal)) return; _slot3 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot3"); } }

        [JsonProperty("slot4")]
        [Config("Slot4", RegistryValueKind.String)]
        public string Slot4 { get { return _slot4; } set { if (string.Equals(_slot4, value, StringComparison.Ordinal)) return; _slot4 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot4"); } }

        [JsonProperty("slot5")]
        [Config("Slot5", RegistryValueKind.String)]
        public string Slot5 { get { return _slot5; } set { if (string.Equals(_slot5, value, StringComparison.Ordinal)) return; _slot5 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot5"); } }

        [JsonProperty("slot6")]
        [Config("Slot6", RegistryValueKind.String)]
        public string Slot6 { get { return _slot6; } set { if (string.Equals(_slot6, value, StringComparison.Ordinal)) return; _slot6 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot6"); } }

        [JsonProperty("slot7")]
        [Config("Slot7", RegistryValueKind.String)]
        public string Slot7 { get { return _slot7; } set { if (string.Equals(_slot7, value, StringComparison.Ordinal)) return; _slot7 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot7"); } }

        [JsonProperty("slot8")]
        [Config("Slot8", RegistryValueKind.String)]
        public string Slot8 { get { return _slot8; } set { if (string.Equals(_slot8, value, StringComparison.Ordinal)) return; _slot8 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot8"); } }

        [JsonProperty("slot9")]
        [Config("Slot9", RegistryValueKind.String)]
        public string Slot9 { get { return _slot9; } set { if (string.Equals(_slot9, value, StringComparison.Ordinal)) return; _slot9 = value; OnPropertyChanged("Slots"); OnPropertyChanged("Slot9"); } }

        /// <summary>
        /// This value stays in place until ReadConfig runs in the constructor and assigns the
        /// loaded value.
        /// </summary>
        private int _bwThreshold = 80;

        [Category("Barcode")]
        [JsonProperty("bwThreshold")]
        [Config("BWThreshold", RegistryValueKind.DWord)]
        public int BWThreshold
        {
            get { return _bwThreshold; }
            set { if (_bwThreshold != value) { _bwThreshold = value; OnPropertyChanged("BWThreshold"); } }
        }

        private string _lastBaseUri;

        [JsonProperty("lastBaseUri")]
        [Config("LastBaseUri", RegistryValueKind.String)]
        public string LastBaseUri
        {
            get { return _lastBaseUri; }
            set { if (_lastBaseUri != value) { _lastBaseUri = value; OnPropertyChanged("LastBaseUri"); } }
        }

        private BarcodeDriver _barcodeDriver;

        [Category("Barcode")]
        [JsonProperty("barcodeDriver")]
        [Config("BarcodeDriver", RegistryValueKind.DWord)]
        public BarcodeDriver BarcodeDriver
        {
            get { return _barcodeDriver; }
            set { if (_barcodeDriver != value) { _barcodeDriver = value; OnPropertyChanged("BarcodeDriver"); } }
        }


        /// <summary>
        /// Has no Config attribute, so it is not among ConfigProps, and Save("Slots") would throw;
        /// that is why the constructor's handler skips this name.
        /// </summary>
        public Dictionary<int, string> Slots
        {
            // A new dictionary is built on every read with keys 1 to 9, and values may be null.
            // Changing the returned dictionary does not change any slot.
            get { return new Dictionary<int, string> { { 1, Slot1 }, { 2, Slot2 }, { 3, Slot3 }, { 4, Slot4 }, { 5, Slot5 }, { 6, Slot6 }, { 7, Slot7 }, { 8, Slot8 }, { 9, Slot9 } }; }
        }


        private static readonly log4net.ILog Log = LogManager.GetLogger("ScanRegConfig");

        public int OpenRegistryEditor()
        {
            // The callback receives the started editor process and blocks on it until it exits.
            RegTools.OpenRegistryEditor(@"Software\ValbeNo\PRIDARIX", RegistryHive.CurrentUser, process =>
            {
                var started = DateTime.Now;

                Log.Debug("Wait for exit");
                process.WaitForExit();
                Log.Debug("Exit completed");


                // Settings are reloaded only when the editor stayed open longer than five seconds.
                // For example, an editor closed after 3 seconds leaves the in-memory values as
                // they were.
                if (DateTime.Now - started > TimeSpan.FromSeconds(5))
                {
                    ReadConfig();
                }
            });

            // Returns -1 on every call, whatever the editor does.
            return -1;
        }

        /// <summary>
        /// Built once per type and includes non-public instance properties as well. Only attributes
        /// declared directly on a property count, because inherit is false.
        /// </summary>
        static readonly PropertyInfo[] ConfigProps = typeof(ScanRegConfig)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(pi => pi.GetCustomAttributes(typeof(ConfigAttribute), false).Any()).ToArray();

        /// <summary>
        /// Logs each value before writing it, then passes onlyWhenNotExist to ConfigAttribute for
        /// every property in ConfigProps.
        /// </summary>
        public void WriteConfig(bool onlyWhenNotExist)
        {
            Log.Debug("ScanRegConfig.WriteConfig()");
            foreach (var prop in ConfigProps)
            {
                Log.Debug($"Write {prop.Name}={prop.GetValue(this, null)}");
                ConfigAttribute.WriteRegistryFromPropertyValue(prop, this, onlyWhenNotExist);
            }

            Log.Debug("Config Written: " + JsonConvert.SerializeObject(this));
        }


        public void ReadConfig()
        {
            Log.Debug("ScanRegConfig.ReadConfig()");

            foreach (var prop in ConfigProps)
            {
                // Each property in ConfigProps is loaded in turn, in the order reflection returned
                // them.
                ConfigAttribute.SetPropertyValue(prop, this);
            }

            Log.Debug("Config Readed: " + JsonConvert.SerializeObject(this));
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        public void Save(string propertyName)
        {
            // The match is exact and case-sensitive against the C# property name, not the registry
            // value name given in the Config attribute.
            var configProperty = ConfigProps.FirstOrDefault(pi => pi.Name.Equals(propertyName));

            // Any name that belongs to no Config-attributed property throws ArgumentException
            // here, including "Slots".
            if (configProperty == null) throw new ArgumentException("Invalid save property: " + propertyName);

            // Passing false writes the value even when the registry entry already exists.
            ConfigAttribute.WriteRegistryFromPropertyValue(configProperty, this, false);
        }
    }
}
