/*
 * Returns a new AriaTelemetry with no token; the name is ignored.
 */
using System;
using LearningTools.Telemetry;

namespace Telemetry
{
	public class TelemetryFactory : ITelemetryFactory
	{
		ITelemetry ITelemetryFactory.CreateInstance(String name)
		{
			return new AriaTelemetry(null);
		}
	}
}
