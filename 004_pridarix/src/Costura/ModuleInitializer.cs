using System.IO;
using System.Runtime.CompilerServices;

namespace Costura
{
    internal static class ModuleInitializer
    {
        /// <summary>
        /// Runs when fdserver.exe is loaded, before Main: its libraries are then served from its
        /// embedded resources, and logging is configured.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach();
            ConfigureLogging();
        }

        /// <summary>
        /// The log4net settings of fdserver.exe.config, read from the file: the configuration
        /// system is not ready yet. A method of its own, so log4net loads after the loader is attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ConfigureLogging() =>
            log4net.Config.XmlConfigurator.Configure(new FileInfo(typeof(ModuleInitializer).Assembly.Location + ".config"));
    }
}

namespace System.Runtime.CompilerServices
{
    // .NET Framework 4.8 lacks this attribute; the compiler recognises it by name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
