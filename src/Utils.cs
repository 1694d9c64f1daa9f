using Mirovex.Core.Interface.Data;
using System;
using System.Diagnostics;

namespace Mirovex.Core.Server
{
	internal static class Utils
	{
		/// <summary>
		/// Writes one of the host's messages: to the console in console mode or when -l was
		/// given, else to the system event log, as a service does.
		/// </summary>
		internal static void WriteMsg(string msg, RunMode runMode, EventLogEntryType type)
		{
			if (runMode == RunMode.Console || Host.LogToConsole)
			{
				Console.WriteLine("{0}: {1}", type, msg);
			}
			else
			{
				EventLog.WriteEntry(Host._srvName, msg, type);
			}
		}
	}
}
