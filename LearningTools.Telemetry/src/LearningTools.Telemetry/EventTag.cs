namespace LearningTools.Telemetry
{
	/// <summary>
	/// The events the add-in sends
	/// </summary>
	public enum EventTag
	{
		/// <summary>
		/// AriaEvent reports None when an event's tag is missing or unparsable.
		/// </summary>
		None,
		WatchdogDisabled,
		WatchdogRecovery
	}
}
