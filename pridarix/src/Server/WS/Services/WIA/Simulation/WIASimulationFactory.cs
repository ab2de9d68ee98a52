/*
 * Maps simulator driver names to driver types and creates instances of them by reflection. A fixed
 * list of types feeds a dictionary that is built on first use and keyed by each type's
 * WIASimulatorAttribute name. Lookups by id go through that dictionary, and creation uses each
 * type's parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace pridarix.Server.WS.Services.WIA.Simulation
{
    public class WIASimulationFactory
    {
        private static Dictionary<string, Type> _nameMap;

        private static Dictionary<string, Type> NameMap
        {
            // Built on first access. Lookups are case-sensitive, and two types with the same
            // attribute name would make ToDictionary throw.
            get { return _nameMap ?? (_nameMap = GetDriverClasses().ToDictionary(t => t.GetCustomAttribute<WIASimulatorAttribute>().Name, t => t)); }
        }

        protected static Type[] GetDriverClasses()
        {
            return new[] { typeof(Naps2.NapsDriver) };
        }

        public static IWIASimulation[] CreateDriverInstances()
        {
            // Creates a new instance of every listed type on each call, without going through the
            // name map.
            return GetDriverClasses().Select(Activator.CreateInstance).Cast<IWIASimulation>().ToArray();
        }

        public static Type FindType(string driverId)
        {
            Type result;
            if (!NameMap.TryGetValue(driverId, out result))
            {
                throw new Exception("WIAS driver " + driverId + " is not supported!");
            }
            return result;
        }

        public static Type TryFindType(string driverId)
        {
            Type result;
            return NameMap.TryGetValue(driverId, out result) ? result : null;
        }

        public static IWIASimulation Create(string driverId)
        {
            return Create(FindType(driverId));
        }

        public static IWIASimulation Create(Type type)
        {
            return (IWIASimulation)Activator.CreateInstance(type);
        }
    }
}
