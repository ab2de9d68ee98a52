/*
 * Picks certificates from the personal store at the location given in FilterOptions. Filter keeps
 * those valid at the current time. It then drops any that lack a required private key, and any
 * that fail the caller's predicate or, when there is no predicate, the key-usage mask. Every
 * candidate is logged as kept or dropped, and the store is closed even if an exception escapes.
 */
using System;
using System.Security.Cryptography.X509Certificates;

using log4net;

using Newtonsoft.Json;

namespace pridarix.Security {
    public class CertStore {
        [JsonObject(MemberSerialization.OptOut)]
        public class FilterOptions {
            public FilterOptions() : this(StoreLocation.CurrentUser) { }

            public FilterOptions(StoreLocation location) {
                Location = location;
            }

            public bool AutomaticSelection { get; set; }
            public bool ValidOnly { get; set; } = false;
            public bool MustHavePrivateKey { get; set; } = true;
            public X509KeyUsageFlags KeyUsageFlags { get; set; } = X509KeyUsageFlags.NonRepudiation;
            public readonly StoreLocation Location;
        }

        readonly FilterOptions _options;

        public CertStore(FilterOptions options) {
            _options = options;
        }

        public X509Certificate2Collection Filter(Func<X509Certificate2, bool> predicate = null) {
            var store = new X509Store(StoreName.My, _options.Location);
            try {
                // OpenExistingOnly makes Open fail rather than create a missing store.
                store.Open(OpenFlags.OpenExistingOnly);

                var filtered = new X509Certificate2Collection();
                // FindByTimeValid drops expired certificates even when ValidOnly is false; setting
                // ValidOnly adds a validation check on top.
                var all = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, _options.ValidOnly);
                foreach (var certificate in all) {
                    bool selected = false;
                    var keyUsage = certificate.GetKeyUsage();
                    try {
                        if (_options.MustHavePrivateKey) {
                            if (!certificate.HasPrivateKey)
                                continue;
                        }
                        // A predicate replaces the key-usage test instead of adding to it.
                        if (predicate != null) {
                            if (!predicate(certificate))
                                continue;
                        }
                        else if ((keyUsage & _options.KeyUsageFlags) != _options.KeyUsageFlags) {
                            // All mask bits must be set: under the default NonRepudiation mask, a
                            // certificate marked only DigitalSignature is dropped.
                            continue;
                        }
                        selected = true;
                        filtered.Add(certificate);
                    }
                    finally {
                        // The finally also runs on continue, so skipped certificates are logged
                        // too.
                        if (selected)
                            Log.Debug($" + {certificate.Subject} ({keyUsage})");
                        else
                            Log.Debug($" - {certificate.Subject} ({keyUsage})");
                    }
                }
                return filtered;
            }
            finally {
                store.Close();
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(nameof(CertStore));
    }

}
