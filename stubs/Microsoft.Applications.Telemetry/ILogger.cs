// Stand-in for ILogger of the Aria telemetry SDK (Microsoft.Applications.Telemetry): what LogManager.Initialize gives.
namespace Microsoft.Applications.Telemetry
{
	public interface ILogger
	{
		void LogEvent(EventProperties properties);
	}
}
