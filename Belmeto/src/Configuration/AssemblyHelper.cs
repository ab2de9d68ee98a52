using System;
using System.Reflection;

namespace Belmeto.Configuration.Application
{
    public class AssemblyHelper
    {
        private static Assembly _entryAssembly;
        private readonly Assembly _assembly;

        public AssemblyHelper(Assembly assembly)
        {
            _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        }

        /// <summary>
        /// The program sets it first thing; until then the runtime's entry assembly is used.
        /// </summary>
        public static Assembly EntryAssembly
        {
            get => _entryAssembly ?? Assembly.GetEntryAssembly();
            set => _entryAssembly = value;
        }

        public static AssemblyHelper EntryAssemblyHelper => new AssemblyHelper(EntryAssembly);

        public string Location => _assembly.Location;

        /// <summary>
        /// Throws when the assemblies of the two types were built in different configurations.
        /// </summary>
        public static void AssertSameBuildConfiguration(Type type1, Type type2)
        {
            var c1 = type1.Assembly.GetBuildConfiguration();
            var c2 = type2.Assembly.GetBuildConfiguration();
            if (c1 != c2)
                throw new DevException($"Build configuration mismatch: {type1.Assembly.GetName().Name} is {c1}, {type2.Assembly.GetName().Name} is {c2}!");
        }
    }

    public static class AssemblyExtensions
    {
        /// <summary>
        /// The AssemblyConfiguration attribute's value, null when the assembly has none.
        /// </summary>
        public static string GetBuildConfiguration(this Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration;
        }

        public static bool IsDebugBuild(this Assembly assembly)
        {
            return string.Equals(assembly.GetBuildConfiguration(), "Debug", StringComparison.OrdinalIgnoreCase);
        }
    }
}
