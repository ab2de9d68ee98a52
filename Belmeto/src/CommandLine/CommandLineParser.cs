/*
 * Turns a raw command line into argument tokens in one left-to-right pass; CommandLineAutorun uses
 * it to find the verb.
 */
using System.Collections.Generic;
using System.Text;

namespace Belmeto.CommandLine
{
    public static class CommandLineParser
    {
        /// <summary>
        /// Splits at white space outside double quotes; the quotes themselves are dropped and \"
        /// gives a literal quote. For example, "\"C:\a b\x.exe\" start" gives "C:\a b\x.exe" and
        /// "start".
        /// </summary>
        public static string[] Split(string commandLine)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            // hasToken is tracked apart from the buffer, so an empty quoted pair still yields a
            // token: a "" b gives "a", "" and "b".
            bool inQuotes = false, hasToken = false;
            // A null command line is read as empty and gives an empty array.
            for (int i = 0; i < (commandLine ?? "").Length; i++)
            {
                char c = commandLine[i];
                // A backslash is an escape only before a quote; elsewhere, as in C:\dir, it stays
                // literal.
                if (c == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    current.Append('"');
                    hasToken = true;
                    i++;
                }
                else if (c == '"')
                {
                    inQuotes = !inQuotes;
                    hasToken = true;
                }
                else if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    if (hasToken)
                        result.Add(current.ToString());
                    current.Clear();
                    hasToken = false;
                }
                else
                {
                    current.Append(c);
                    hasToken = true;
                }
            }
            if (hasToken)
                result.Add(current.ToString());
            return result.ToArray();
        }
    }
}
