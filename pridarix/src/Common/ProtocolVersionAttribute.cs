using System;

namespace pridarix.Common
{
    /// <summary>
    /// Simple attribute to mark supported protocol version of an element..
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    class ProtocolVersionAttribute : Attribute
    {
        /// <summary>
        /// Ctor with version string...
        /// </summary>
        public ProtocolVersionAttribute(String version)
        {
            // The string must parse as a Version with two to four numeric parts, e.g. "1.2".
            // Otherwise it throws when the attribute is read.
            Version = new Version(version);
        }

        /// <summary>
        /// Get/set description...
        /// </summary>
        public String Description { get; set; }

        public Version Version { get; }
    }
}
