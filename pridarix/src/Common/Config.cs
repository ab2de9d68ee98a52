using System;
using System.IO;

namespace pridarix.Common
{
    /// <summary>
    /// The program's folders, created when first used.
    /// </summary>
    public class Config
    {
        public string LocalAppRoot =>
            Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValbeNo", "PRIDARIX"));

        /// <summary>
        /// Where attachments are edited; the Detector watches it.
        /// </summary>
        public string DocWorkFolder => Create(Path.Combine(LocalAppRoot, "Work"));

        public string MakeDocFileName(string name) => Path.Combine(DocWorkFolder, name);

        private static string Create(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
