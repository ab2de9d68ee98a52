using System.IO;
using log4net;

namespace Dms.NAPS2
{
  /// <summary>
  /// Where NAPS2's console program is and which extra arguments it gets. Both values are set from
  /// the setup registry (Detector.UpdateConfigFromRegistry).
  /// </summary>
  public class Naps2PathHelper
  {
    private static readonly ILog Log = LogManager.GetLogger("Naps2PathHelper");
    private static Naps2PathHelper _instance;

    public static string DefaultConsoleExePath { get; set; }

    public static string CustomExeArguments { get; set; }

    public static Naps2PathHelper Instance => _instance ?? (_instance = new Naps2PathHelper());

    private Naps2PathHelper()
    {
    }

    /// <summary>
    /// The configured console program when that file exists, else null. Checked on every read,
    /// so a new registry value counts at once.
    /// </summary>
    public string ConsoleExePath =>
      !string.IsNullOrEmpty(DefaultConsoleExePath) && File.Exists(DefaultConsoleExePath)
        ? DefaultConsoleExePath
        : null;

    /// <summary>
    /// Checks the configured console program again and logs whether it exists.
    /// </summary>
    public void Reload()
    {
      if (string.IsNullOrEmpty(DefaultConsoleExePath))
        Log.Debug("No NAPS2 console configured");
      else if (ConsoleExePath == null)
        Log.Warn("NAPS2 console not found: " + DefaultConsoleExePath);
      else
        Log.Debug("NAPS2 console found: " + ConsoleExePath);
    }
  }
}
