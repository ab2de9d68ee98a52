/*
 * A list of key/value items built either from a WebHeaderCollection or from the text lines
 * MetaData reads back from a file's stream. The header path keeps only PRIDARIX- keys; the line
 * path parses the "Key: Value" lines that MetaData.Create writes. Lookup by key walks the list in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace pridarix.Common
{
    internal class MetaDataList : List<MetaDataItem>
    {
        #region ctor
        internal static MetaDataList Create(WebHeaderCollection headers)
        {
            MetaDataList items = new MetaDataList();
            foreach (string key in headers.AllKeys)
            {
                // Only headers with the "PRIDARIX-" prefix are kept. The comparison is case-sensitive.
                if (key.StartsWith("PRIDARIX-"))
                {
                    // Get joins all values of a repeated header into one comma-separated string,
                    // so each key yields a single item.
                    string value = headers.Get(key);
                    items.Add(new MetaDataItem(key, value));
                }
            }

            return items;
        }

        internal static MetaDataList Create(string[] lines)
        {
            MetaDataList items = new MetaDataList();
            foreach (string line in lines)
            {
                // Splits at the first colon, so "PRIDARIX-Id: a:b" gives key "PRIDARIX-Id" and value
                // "a:b". A line with no colon makes Substring throw.
                int splitIndex = line.IndexOf(':');
                // Trim removes the space MetaData.Create puts after the colon, so keys and values
                // round-trip unchanged.
                string key = line.Substring(0, splitIndex).Trim();
                string value = line.Substring(splitIndex + 1).Trim();

                items.Add(new MetaDataItem(key, value));
            }

            return items;
        }
        #endregion

        #region members
        internal string this[string key]
        {
            get
            {
                return GetKeyValue(key);
            }
        }

        private string GetKeyValue(string key)
        {
            foreach (MetaDataItem item in this)
            {
                // Comparison is ordinal and case-sensitive, and the first match wins when a key
                // repeats; an unknown key gives null.
                if (item.Key.Equals(key))
                    return item.Value;
            }
            return null;
        }
        #endregion
    }

    internal class MetaDataItem
    {
        internal string Key { get; set; }
        internal string Value { get; set; }

        #region ctor
        internal MetaDataItem(string key, string value)
        {
            Key = key;
            Value = value;
        }
        #endregion
    }
}
