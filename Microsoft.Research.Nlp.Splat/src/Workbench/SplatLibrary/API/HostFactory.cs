/*
 * Builds AnalysisHost objects, taking the model directory from the SPLAT_MODEL_DIR environment
 * variable or an argument, and falling back to the process's current directory when it is null or
 * empty. Each path switches off Logger console output before the host is built. The two-argument
 * form also passes a catalog directory through.
 */
using System;

namespace Microsoft.Research.Nlp
{
	public sealed class HostFactory
	{
		public static AnalysisHost CreateHost()
		{
			//Client may specify the model directory, otherwise use the current directory
			var modelDir = Environment.GetEnvironmentVariable("SPLAT_MODEL_DIR");
			return CreateHost(modelDir);
		}
		public static AnalysisHost CreateHost(string modelDir)
		{
			if (string.IsNullOrEmpty(modelDir))
			{
				System.Diagnostics.Trace.TraceInformation("Model directory is null");
				modelDir = Environment.CurrentDirectory;
			}
			Common.Utils.Logger.WriteToConsole = false;
			var ret = new AnalysisHost(modelDir);
			return ret;
		}
		public static AnalysisHost CreateHost(string modelDir, string catalogDir)
		{
			if (string.IsNullOrEmpty(modelDir))
			{
				System.Diagnostics.Trace.TraceInformation("Model directory is null");
				modelDir = Environment.CurrentDirectory;
			}
			Common.Utils.Logger.WriteToConsole = false;
			var ret = new AnalysisHost(modelDir, catalogDir);
			return ret;
		}
	}
}
