/*
 * Writes a memory dump of the current process into a new temp file, forcing a full collection
 * first so the dump holds less unreachable memory. Diagnostics errors are logged as warnings
 * rather than thrown.
 */
using System;
using Microsoft.Diagnostics.NETCore.Client;
using NLog;

namespace Jallavia.Breeze.Api.Util
{
	public static class MemoryDiagnostics
	{
		private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

		public static string CreateMemoryDumpFile(DumpType dumpType)
		{
			var DiagnosticsClient = new DiagnosticsClient(Environment.ProcessId);
			var dumpFilePath = FileHelper.CreateTempFile("memory_dump_" + dumpType.ToString().ToLower() + "_", ".dmp");

			try
			{
				Logger.Info("Forcing garbage collection before creating dump file - " + dumpType.ToString());
				GCUtil.ForceGC();

				Logger.Info("Creating dump file");
				DiagnosticsClient.WriteDump(dumpType, dumpFilePath);
				Logger.Info("Memory dump created at " + dumpFilePath);
			}
			catch (DiagnosticsClientException e)
			{
				Logger.Warn("DiagnosticsClientException: " + e.Message);
			}
			catch (System.IO.EndOfStreamException)
			{
				Logger.Warn("The stream has ended unexpectedly.");
			}
			catch (Exception e)
			{
				Logger.Warn("Exception: " + e.Message);
			}

			// The path is returned even when writing failed, so its file may hold no dump.
			return dumpFilePath;
		}
	}
}
