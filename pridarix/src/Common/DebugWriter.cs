/*
 * Holds an IsDll flag and formats a one-line diagnostic of managed memory, thread count and client
 * counts.
 */
using System;
using System.Diagnostics;

namespace pridarix.Common
{
	class DebugWriter
	{
		public static bool IsDll { get; set; }

		/// <summary>
		/// Static constructor...
		/// </summary>
		static DebugWriter()
		{

		}

		/// <summary>
		/// Returns some memory statistics... 
		/// </summary>
		internal static string GetMemDumpString()
		{
			// GetTotalMemory(false) reads the heap size without forcing a collection; if
			// ServerInfo.Instance is null both client counts format as empty, giving "Clients:
			// ()".
			return string.Format("Total: {0:N0}, Threads: {1}, Clients: {2}({3})",
				GC.GetTotalMemory(false),
				Process.GetCurrentProcess().Threads.Count,
                Dms.Common.CSProtocol.WS.Driver.ServerInfo.Instance?.ActiveClientCount,
                Dms.Common.CSProtocol.WS.Driver.ServerInfo.Instance?.ClientCount
				);
		}
	}
}
