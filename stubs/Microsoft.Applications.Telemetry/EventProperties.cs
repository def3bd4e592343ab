// Stand-in for EventProperties and PiiType of the Aria telemetry SDK (Microsoft.Applications.Telemetry):
// an event's name, time and properties, kept as text for the log that LogManager writes.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Applications.Telemetry
{
	public enum PiiType
	{
		None
	}

	public class EventProperties
	{
		public EventProperties(string name)
		{
			Name = name;
			Timestamp = DateTime.UtcNow;
			Properties = new Dictionary<string, string>();
		}

		public string Name { get; }

		public DateTime? Timestamp { get; set; }

		public IDictionary<string, string> Properties { get; }

		public void SetProperty(string name, string value, PiiType piiType = PiiType.None)
		{
			Properties[name] = value;
		}

		public void SetProperty(string name, long value)
		{
			Properties[name] = value.ToString(CultureInfo.InvariantCulture);
		}

		public void SetProperty(string name, double value)
		{
			Properties[name] = value.ToString("R", CultureInfo.InvariantCulture);
		}
	}
}
