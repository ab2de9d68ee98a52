using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Belmeto.CommandLine
{
    /// <summary>
    /// Runs the command type whose verb is the first argument. Success stays false when there is no
    /// argument, the argument is "/?" or no type has that verb. Exceptions of the command reach the
    /// caller unwrapped.
    /// </summary>
    public class CommandLineAutorun
    {
        /// <param name="commandLine">The whole command line.</param>
        /// <param name="withExecutable">True when the command line starts with the executable, as
        /// Environment.CommandLine does; its first token is then skipped.</param>
        /// <param name="commandTypes">The command classes that may run.</param>
        public CommandLineAutorun(string commandLine, bool withExecutable, params Type[] commandTypes)
        {
            var args = CommandLineParser.Split(commandLine).Skip(withExecutable ? 1 : 0).ToArray();
            if (args.Length == 0 || args[0] == "/?")
                return;

            foreach (var type in commandTypes)
            {
                var verb = type.GetCustomAttributes<CommandLineVerbAttribute>()
                    .FirstOrDefault(v => string.Equals(v.Verb, args[0], StringComparison.OrdinalIgnoreCase));
                if (verb == null)
                    continue;

                Run(type, verb, args.Skip(1).ToArray());
                Success = true;
                return;
            }
        }

        public bool Success { get; }

        private static void Run(Type type, CommandLineVerbAttribute verb, string[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var command = Activator.CreateInstance(type, true);

            type.GetProperties(flags)
                .FirstOrDefault(p => p.IsDefined(typeof(CommandLineVerbIdentifierAttribute)))
                ?.SetValue(command, verb);

            var method = type.GetMethods(flags).First(m => m.IsDefined(typeof(CommandLineAutorunMethodAttribute)));
            try
            {
                method.Invoke(command, method.GetParameters().Length == 1 ? new object[] { args } : null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
