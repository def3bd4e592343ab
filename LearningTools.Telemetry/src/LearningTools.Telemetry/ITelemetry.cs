using System;

namespace LearningTools.Telemetry
{
	/// <summary>
	/// A telemetry engine: it is turned on with a tenant token and sends the events it creates
	/// </summary>
	public interface ITelemetry
	{
		bool Enabled { get; set; }

		void ForceFlushEvents();

		/// <summary>
		/// OnConnection passes the tenant token string here before enabling the engine.
		/// </summary>
		bool Initialize(object data);

		IEvent CreateNewEvent(EventTag tag);

		bool SendEvent(IEvent eventData);
	}
}
