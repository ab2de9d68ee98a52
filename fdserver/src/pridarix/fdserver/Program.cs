/*
 * Entry point of a Windows executable. Main records the entry assembly, returns early when
 * ToastActivator.Initialize reports true, and logs the user and process bitness. It then either
 * runs a build check, when the first argument is "buildcheck", or passes the raw command line and
 * a list of command types to CommandLineAutorun. When that parse does not succeed, a usage message
 * box appears, and install-related lines are added only in debug builds. Exceptions are logged and
 * shown in a message box, and Main returns 0 on every path except the build check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using log4net;
using Belmeto.CommandLine;
using Belmeto.Configuration.Application;
using Belmeto.Env;
using pridarix.Commands;
using pridarix.UI;

namespace pridarix.fdserver
{
    internal class Program
    {
        private static readonly ILog Log = LogManager.GetLogger("Program");

        /// <summary>
        /// Win32 call that writes a string to the debugger output. SelfCheck uses it for each
        /// checked assembly's full name.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern void OutputDebugString(string lpOutputString);

        private static int Main(string[] args)
        {
            try
            {
                // Set before anything else, because the build check and the debug-build test below
                // read it.
                AssemblyHelper.EntryAssembly = Assembly.GetExecutingAssembly();

                // A true result ends the process with exit code 0 before any logging or argument
                // handling.
                if (ToastActivator.Initialize())
                    return 0;

                // Sends Debug output to the console as well.
                Debug.Listeners.Add(new TextWriterTraceListener(Console.Out));

                Log.Debug($"User={WindowsIdentity.GetCurrent().Name}, " +
                          $"IsElevated={RunContext.IsElevated}, Is64BitProcess={Environment.Is64BitProcess}, " +
                          $"Is64BitOperatingSystem={Environment.Is64BitOperatingSystem}");

                // Only the first argument can select the build check. With no arguments, command
                // is empty and falls through to the command-line parser.
                var command = args.Length > 0 ? args[0] : string.Empty;

                switch (command)
                {
                    // Returns 1 and prints the exception message when the build configurations
                    // differ or any self-check entry throws. SelfCheck also sets ExitCode, but
                    // because Main returns an int, its return value is the exit code.
                    case "buildcheck":
                        try
                        {
                            AssemblyHelper.AssertSameBuildConfiguration(typeof(Program), typeof(Common.Config));

                            // ReSharper disable once PossibleNullReferenceException
                            Log.Debug("Build configuration is " + AssemblyHelper.EntryAssembly.GetBuildConfiguration());
                            SelfCheck();
                            DisplayAssemblyVersions();
                            return 0;
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(exception.Message);
                            return 1;
                        }
                }

                // Receives the raw Environment.CommandLine rather than args, together with the
                // command types. The list is the same whatever the build configuration.
                var clp = new CommandLineAutorun(Environment.CommandLine, true,
                    typeof(TrayTestCommand),
                    typeof(ErrorTestCommand),
                    typeof(InstallCommand),
                    typeof(UninstallCommand),
                    typeof(ReinstallCommand),
                    typeof(UninstallAndStopCommand),
                    typeof(ReinstallAndStopCommand),
                    typeof(pridarix.Commands.Utilities.ExportPropsCommand),
                    typeof(CloseCommand),
                    typeof(StartCommand),
                    typeof(StartInstalledCommand)
                );

                if (!clp.Success)
                {
                    // The "Invalid command line option" prefix is left out when no command was
                    // given or the command is "/?", so those cases show only the usage text.
                    var message = string.IsNullOrWhiteSpace(command) || "/?".Equals(command)
                        ? ""
                        : $"Invalid command line option!\n\n";
                    var exeName = Path.GetFileName(AssemblyHelper.EntryAssemblyHelper.Location);
                    var debugCommands = "";

                    // Install and uninstall lines appear in the usage text only in debug builds,
                    // although the matching command types are passed to the parser in every build.
                    if (AssemblyHelper.EntryAssembly.IsDebugBuild())
                    {
                        debugCommands = "    reinstall           uninstall + install\r\n" +
                                        "    install             install into autorun\r\n" +
                                        "    installandstart     install into autorun and start\r\n" +
                                        "    uninstall           uninstall from autorun\r\n" +
                                        "    uninstallandstop    uninstall from autorun and stop\r\n" +
                                        "    reinstallandstop    reinstall + stop";
                    }

                    MessageBox.Show($"{message}Usage Syntax:\r\n" +
                                    "\r\n" +
                                    $"{exeName} [<command>]\r\n" +
                                    "\r\n" +
                                    "<command> :=\r\n" +
                                    "    stop                stop running instances\r\n" +
                                    "    start               start CS server\r\n" +
                                    "    startinstalled      start installed CS server (from registry)\r\n" +
                                    $"{debugCommands}\r\n", $@"DMS One Client Suite - {Common.Tools.GetDllVersion()}");
                }

                // Forces a full collection and waits for pending finalizers before Main returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (CsQuitException)
            {
            }
            catch (CsException e)
            {
                // CsException gets its own caption, while CsQuitException above ends the run
                // quietly with no log entry or message.
                Log.Error(e.Message, e);
                MessageBox.Show(e.Message, "ClientSuite Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e)
            {
                // Any other exception is logged and shown, and the process still exits with 0.
                Log.Error(e.Message, e);
                MessageBox.Show(e.Message, "Unhandled Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 0;
        }

        private static void SelfCheck()
        {
            Console.WriteLine($"SelfCheck. User={WindowsIdentity.GetCurrent().Name}, " +
                              $"IsElevated={RunContext.IsElevated}, Is64BitProcess={Environment.Is64BitProcess}, " +
                              $"Is64BitOperatingSystem={Environment.Is64BitOperatingSystem}");

            // Invoking each lambda makes the runtime load the assembly that holds the named type.
            // That assembly's full name then goes to the log and to the debugger output.
            var validationStatements = pridarix.fdserver.SelfCheck.Execute();

            foreach (var validationStatement in validationStatements)
            {
                try
                {
                    var type = validationStatement();
                    var assembly = type.Assembly;
                    Log.Debug(assembly.FullName ?? "");
                    OutputDebugString(assembly.FullName);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine(exception.Message);
                    // Stops at the first failing entry. The rethrown exception reaches the
                    // buildcheck handler, which prints its message a second time and returns 1.
                    Environment.ExitCode = 1;
                    throw;
                }
            }
        }

        private static void DisplayAssemblyVersions()
        {
            // Sorted by simple name, so the console listing is alphabetical.
            var asms = pridarix.SelfCheck.GetAllAssembly().OrderBy(k => k.GetName().Name).ToArray();

            foreach (var asm in asms)
            {
                // Pads the version to 15 characters so the names that follow line up. The
                // informational version is appended after "  - " only when the attribute exists
                // and is not blank.
                var version = asm.GetName().Version.ToString().PadRight(15);
                var productVersion = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

                if (!string.IsNullOrWhiteSpace(productVersion))
                    productVersion = "  - " + productVersion;

                Console.WriteLine($"{version:12} {asm.FullName}{productVersion}");
            }
        }
    }
}
