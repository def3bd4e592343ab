using LearningTools.Telemetry;
using System;
using Microsoft.Applications.Telemetry;
using Microsoft.Applications.Telemetry.Desktop;

namespace Telemetry
{
	/// <summary>
	/// This class wraps the Microsoft telemetry APIs.  We can use this for telemetry on Desktop only
	/// </summary>
	class AriaTelemetry : ITelemetry
	{
		private string _tenantToken;
		private ILogger _logger;
		private bool _enabled;

		/// <summary>
		/// Constructor used if you provide the tenant token
		/// </summary>
		/// <param name="tenantToken">The tenant token to use to initialize the telemetry engine</param>
		public AriaTelemetry(string tenantToken)
		{
			_tenantToken = tenantToken;
			_enabled = false;
		}

		~AriaTelemetry()
		{
			((ITelemetry)this).ForceFlushEvents();
			_logger = null;
		}

		#region ITelemetry interface

		bool ITelemetry.Enabled
		{
			get { return _enabled; }
			set
			{
				_enabled = value;
				if (_enabled == true && _logger == null)
				{
					// If initialization fails, Enabled reads back false rather than the value
					// assigned.
					_enabled = ((ITelemetry)this).Initialize(null);
				}
			}
		}

		void ITelemetry.ForceFlushEvents()
		{
			// Nothing to do if the logger hasn't been initialized
			if (_logger == null) return;

			LogManager.FlushAndTearDown(BehaviorAfterDispose.None);

			// Clearing the logger lets a later Enabled = true initialize again after teardown.
			_logger = null;
		}

		bool ITelemetry.Initialize(object data)
		{
			// Data supplies the token only when the constructor was given none.
			if (String.IsNullOrEmpty(_tenantToken) && data != null) {
				_tenantToken = data.ToString();
			}

			try
			{
				// With no token and null data this throws inside the try, so Initialize returns
				// false.
				if (_tenantToken.Length > 0)
				{
					_logger = LogManager.Initialize(_tenantToken);
				}
			}
			catch
			{
				return false;
			}

			return (_logger == null) ? false : true;
		}

		IEvent ITelemetry.CreateNewEvent(EventTag tag)
		{
			AriaEvent evt = new AriaEvent();
			((IEvent)evt).Tag = tag;
			return evt;
		}

		bool ITelemetry.SendEvent(IEvent eventData)
		{
			if (_enabled == false) return false;
			if (eventData == null) return false;

			// Only AriaEvent instances, as CreateNewEvent makes, are sent; other IEvent types
			// return false.
			AriaEvent evt = eventData as AriaEvent;
			if (evt != null && _logger != null)
			{
				try
				{
					_logger.LogEvent(evt);
					return true;
				}
				catch (Exception)
				{ }
			}
			return false;
		}

		#endregion

	}
}
