using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using log4net;

namespace Dms.NAPS2
{
  /// <summary>
  /// Reads NAPS2's scan profiles and scans with one of them through NAPS2's console program.
  /// </summary>
  public class Naps2Interop
  {
    private static readonly ILog Log = LogManager.GetLogger("Naps2Interop");
    private const string OutputName = "scan";

    public Naps2Interop()
    {
    }

    /// <summary>
    /// The DisplayName of each ScanProfile in NAPS2's own profiles file; none when the file is
    /// missing.
    /// </summary>
    public IEnumerable<string> ProfileNames
    {
      get
      {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
          "NAPS2", "profiles.xml");
        if (!File.Exists(file))
        {
          Log.Debug("No NAPS2 profiles file " + file);
          return new string[0];
        }

        return XDocument.Load(file).Root
          .Elements().Where(e => e.Name.LocalName == "ScanProfile")
          .Select(e => e.Elements().FirstOrDefault(c => c.Name.LocalName == "DisplayName")?.Value)
          .Where(name => name != null)
          .ToArray();
      }
    }

    /// <summary>
    /// Runs the console program with the profile into a new temp folder and waits for it. The
    /// pages come back as "scan.jpg" (one page) or "scan.1.jpg", "scan.2.jpg", ... (--split).
    /// A profile id with '-' for '/' (see the device ids) is matched back to the profile's name.
    /// </summary>
    public Naps2ScanResult Scan(string profile)
    {
      var exe = Naps2PathHelper.Instance.ConsoleExePath;
      if (exe == null)
      {
        return new Naps2ScanResult(false,
          "NAPS2 console not found: " + (Naps2PathHelper.DefaultConsoleExePath ?? "not configured"),
          new FileInfo[0]);
      }

      var names = ProfileNames.ToArray();
      var profileName = names.FirstOrDefault(n => n == profile)
        ?? names.FirstOrDefault(n => n.Replace("/", "-") == profile)
        ?? profile;

      var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(folder);
      var output = Path.Combine(folder, OutputName + ".jpg");

      var arguments = $"-p \"{profileName}\" -o \"{output}\" --split";
      if (!string.IsNullOrWhiteSpace(Naps2PathHelper.CustomExeArguments))
        arguments += " " + Naps2PathHelper.CustomExeArguments;
      Log.Debug($"Run {exe} {arguments}");

      var startInfo = new ProcessStartInfo(exe, arguments)
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true
      };
      int exitCode;
      string error;
      using (var process = Process.Start(startInfo))
      {
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        exitCode = process.ExitCode;
        Log.Debug($"NAPS2 console exit code {exitCode}: {stdout.Result}");
        error = string.IsNullOrWhiteSpace(stderr.Result) ? null : stderr.Result.Trim();
      }

      var files = new DirectoryInfo(folder).GetFiles()
        .OrderBy(PageNumber)
        .ThenBy(f => f.Name)
        .ToArray();
      if (files.Length == 0)
        Directory.Delete(folder);
      return new Naps2ScanResult(exitCode == 0, error, files);
    }

    /// <summary>"scan.jpg" is page 0, "scan.3.jpg" page 3.</summary>
    private static int PageNumber(FileInfo file)
    {
      var number = Path.GetExtension(Path.GetFileNameWithoutExtension(file.Name)).TrimStart('.');
      return int.TryParse(number, out var page) ? page : 0;
    }
  }
}
