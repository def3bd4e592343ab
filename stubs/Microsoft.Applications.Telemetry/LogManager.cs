// Stand-in for LogManager and BehaviorAfterDispose of the Aria telemetry SDK (Microsoft.Applications.Telemetry.Desktop).
// Nothing is uploaded: each event logged is appended at once, one line per event, to the text file
// telemetry-events.log in the folder of this assembly (Microsoft.Applications.Telemetry.dll):
//   <UTC time, ISO 8601> TAB <event name> TAB <property>=<value> TAB ...
// FlushAndTearDown ends the logger; events given to it afterwards are dropped.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Applications.Telemetry
{
	public enum BehaviorAfterDispose
	{
		None
	}
}

namespace Microsoft.Applications.Telemetry.Desktop
{
	public static class LogManager
	{
		private static readonly object Sync = new object();
		private static FileLogger _logger;

		public static ILogger Initialize(string tenantToken)
		{
			lock (Sync)
			{
				if (_logger == null)
				{
					var folder = Path.GetDirectoryName(typeof(LogManager).Assembly.Location);
					_logger = new FileLogger(Path.Combine(folder, "telemetry-events.log"));
				}
				return _logger;
			}
		}

		public static void FlushAndTearDown(BehaviorAfterDispose behavior)
		{
			lock (Sync)
			{
				if (_logger != null)
				{
					_logger.TornDown = true;
					_logger = null;
				}
			}
		}

		private class FileLogger : ILogger
		{
			private readonly string _path;

			public FileLogger(string path)
			{
				_path = path;
			}

			public bool TornDown { get; set; }

			public void LogEvent(EventProperties properties)
			{
				var line = String.Join("\t", new[] { (properties.Timestamp ?? DateTime.UtcNow).ToUniversalTime().ToString("o"), properties.Name }
					.Concat(properties.Properties.Select(p => p.Key + "=" + p.Value)));
				lock (Sync)
				{
					if (!TornDown)
					{
						File.AppendAllText(_path, line + Environment.NewLine);
					}
				}
			}
		}
	}
}
