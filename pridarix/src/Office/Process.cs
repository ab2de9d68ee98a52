/*
 * Starts a process for the given file name through System.Diagnostics.Process.
 */
namespace pridarix.Office;

class Process {
    internal static void Start(string docFileName) {
        System.Diagnostics.Process.Start(docFileName);
    }
}
