using System;
using System.Runtime.CompilerServices;

namespace Costura
{
    internal static class ModuleInitializer
    {
        /// <summary>
        /// Runs when fdserver.exe is loaded, before Main: its libraries are then served from its
        /// embedded resources, and logging is configured once log4net is loaded.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach();
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        }

        /// <summary>
        /// log4net is configured from fdserver.exe.config when it is loaded. Not earlier: the
        /// configuration system of Mono does not work before Main.
        /// </summary>
        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (args.LoadedAssembly.GetName().Name != "log4net")
                return;
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            ConfigureLogging();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ConfigureLogging() => log4net.Config.XmlConfigurator.Configure();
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
