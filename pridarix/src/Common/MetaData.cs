/*
 * Stores key/value metadata for a file in an NTFS alternate data stream attached to it, as lines
 * of the form "Key: Value". Write formats a MetaDataList with Create and writes that text to the
 * stream; Read splits the stream text into lines and parses them through MetaDataList.Create;
 * ReadRaw returns the unparsed text and Exist checks whether the stream is present.
 */
using System;
using System.Text;
using Belmeto.IO.Ntfs;

namespace pridarix.Common
{
    internal class MetaData
    {
        private static readonly NtfsStreamSuffix StreamName = "pridarix-download";

        #region disk
        internal static void Write(string fileName, MetaDataList items)
        {
            string data = Create(items);
            NtfsAlternateStream.WriteAllText(fileName + StreamName, data, null);
        }

        internal static MetaDataList Read(string fileName)
        {
            string content = NtfsAlternateStream.ReadAllText(fileName + StreamName, Encoding.UTF8);
            // Blank lines are dropped, so the trailing newline that AppendLine leaves after the
            // last item adds no empty entry.
            string[] lines = content.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            return MetaDataList.Create(lines);
        }

        internal static string ReadRaw(string fileName)
        {
            return NtfsAlternateStream.ReadAllText(fileName + StreamName, Encoding.UTF8);
        }

        internal static bool Exist(string fileName)
        {
            return NtfsAlternateStream.Exists(fileName + StreamName);
        }
        #endregion

        #region utils
        internal static string Create(MetaDataList items)
        {
            StringBuilder sb = new StringBuilder(256);
            foreach (var item in items)
            {
                sb.AppendLine(string.Format("{0}: {1}", item.Key, item.Value));
            }

            return sb.ToString();
        }
        #endregion
    }
}
