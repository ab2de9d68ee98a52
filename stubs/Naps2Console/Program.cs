// Stand-in for NAPS2's console program (NAPS2.Console.exe). Reads the profiles from
// ApplicationData/NAPS2/profiles.xml and "scans" with one: one page for a glass (flatbed)
// profile, two for a feeder profile, each a JPEG drawn with the page number and profile name.
// Usage: NAPS2.Console.exe -p <profile> -o <output.jpg> [--split] [other arguments ignored]
//        NAPS2.Console.exe --install-profiles   (copies the sample profiles.xml there)
// With several pages the files are <name>.1.jpg, <name>.2.jpg, ...; one page is <name>.jpg.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Naps2Console
{
    internal static class Program
    {
        private static string ProfilesFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NAPS2", "profiles.xml");

        private static int Main(string[] args)
        {
            string profile = null;
            string output = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "-p" && i + 1 < args.Length)
                    profile = args[++i];
                else if (args[i] == "-o" && i + 1 < args.Length)
                    output = args[++i];
                else if (args[i] == "--split")
                    continue; // a JPEG holds one page, so pages are always separate files
                else if (args[i] == "--install-profiles")
                    return InstallProfiles();
            }

            if (profile == null || output == null)
            {
                Console.Error.WriteLine("Usage: NAPS2.Console.exe -p <profile> -o <output.jpg> [--split]");
                return 1;
            }

            var scanProfile = File.Exists(ProfilesFile)
                ? XDocument.Load(ProfilesFile).Root.Elements("ScanProfile")
                    .FirstOrDefault(p => (string)p.Element("DisplayName") == profile)
                : null;
            if (scanProfile == null)
            {
                Console.Error.WriteLine($"Profile not found: {profile}");
                return 1;
            }

            var feeder = (string)scanProfile.Element("PaperSource") == "Feeder";
            var pages = feeder ? 2 : 1;
            var folder = Path.GetDirectoryName(Path.GetFullPath(output));
            Directory.CreateDirectory(folder);
            for (var page = 1; page <= pages; page++)
            {
                var file = pages == 1
                    ? output
                    : Path.Combine(folder, Path.GetFileNameWithoutExtension(output) + "." + page + Path.GetExtension(output));
                DrawPage(file, page, profile);
                Console.WriteLine($"Scanned page {page} to {file}");
            }
            return 0;
        }

        private static int InstallProfiles()
        {
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilesFile));
            File.Copy(sample, ProfilesFile, true);
            Console.WriteLine($"Installed {sample} as {ProfilesFile}");
            return 0;
        }

        /// <summary>An A4 page at 100 dpi with its number and the profile name.</summary>
        private static void DrawPage(string file, int page, string profile)
        {
            using (var bitmap = new Bitmap(827, 1169))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 28))
            {
                g.Clear(Color.White);
                g.DrawRectangle(Pens.Black, 40, 40, bitmap.Width - 80, bitmap.Height - 80);
                g.DrawString($"Page {page}", font, Brushes.Black, 80, 80);
                g.DrawString(profile, font, Brushes.Black, 80, 140);
                g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), font, Brushes.Black, 80, 200);
                bitmap.Save(file, ImageFormat.Jpeg);
            }
        }
    }
}
