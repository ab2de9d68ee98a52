using System;
using System.IO;

namespace Belmeto
{
    public partial class TempFile
    {
        /// <summary>
        /// For example, directory "/tmp", prefix "scan", index 2 and extension ".pdf" give
        /// "/tmp/scan{guid}-2.pdf".
        /// </summary>
        public TempFile(string directory, string prefix, Guid guid, int index, string extension)
            : this(Path.ChangeExtension(Path.Combine(directory, $"{prefix}{guid:N}-{index}"), extension))
        {
        }
    }
}
