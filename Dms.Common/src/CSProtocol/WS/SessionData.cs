using System;
using System.Collections.Generic;

namespace Dms.Common.CSProtocol.WS
{
    /// <summary>
    /// Per-connection state: the page's protocol version, its tenant and a key/value store.
    /// </summary>
    public class SessionData
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Version ConnectedProtocolVersion { get; set; }

        public string Tenant { get; set; }

        /// <summary>
        /// A page that never named its protocol counts as 1.0.
        /// </summary>
        public bool IsProtocolAtLeast(Version version)
        {
            return (ConnectedProtocolVersion ?? new Version(1, 0)) >= version;
        }

        public T GetKeyValue<T>(string key, T defaultValue)
        {
            lock (_values)
                return _values.TryGetValue(key, out var value) && value is T t ? t : defaultValue;
        }

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        public void SetKeyValue(string key, object value)
        {
            lock (_values)
            {
                if (value == null)
                    _values.Remove(key);
                else
                    _values[key] = value;
            }
        }
    }
}
