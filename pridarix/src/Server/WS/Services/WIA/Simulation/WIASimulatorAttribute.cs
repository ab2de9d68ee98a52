using System;

namespace pridarix.Server.WS.Services.WIA.Simulation
{
	/// <summary>
	/// Marks and annotates driver classes which also helps fine-grained driver discovery.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	internal sealed class WIASimulatorAttribute : Attribute
	{
		/// <summary>
		/// Driver name (for global identification and in preferences).
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// NapsDriver puts its name, "NAPS2", before the '/' in each device id it lists.
		/// </summary>
		public WIASimulatorAttribute(string name)
		{
			Name = name;
		}
	}
}
