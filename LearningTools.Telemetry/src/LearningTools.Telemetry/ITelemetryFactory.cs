using System;

namespace LearningTools.Telemetry
{
	/// <summary>
	/// Creates the telemetry engine
	/// </summary>
	public interface ITelemetryFactory
	{
		/// <summary>
		/// OnConnection names the instance after the add-in class.
		/// </summary>
		ITelemetry CreateInstance(String name);
	}
}
