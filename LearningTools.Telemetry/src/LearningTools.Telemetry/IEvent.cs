using System;

namespace LearningTools.Telemetry
{
	/// <summary>
	/// One telemetry event: its time, its tag and the properties set on it
	/// </summary>
	public interface IEvent
	{
		DateTime Timestamp { get; set; }

		EventTag Tag { get; set; }

		/// <summary>
		/// AriaEvent rejects the name "Tag" in any case, and also unsupported value types.
		/// </summary>
		void SetProperty(string propName, object propValue);
	}
}
