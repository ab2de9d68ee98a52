using System.IO;

namespace Dms.NAPS2
{
  public class Naps2ScanResult
  {
    public Naps2ScanResult(bool success, string error, FileInfo[] imageFiles)
    {
      Success = success;
      Error = error;
      ImageFiles = imageFiles;
    }

    /// <summary>The console program ended with exit code 0.</summary>
    public bool Success { get; }

    /// <summary>Its error output, or null when it wrote none.</summary>
    public string Error { get; }

    /// <summary>The pages written, in page order.</summary>
    public FileInfo[] ImageFiles { get; }
  }
}
