/*
 * Adapts the telemetry library's event property bag to IEvent, so callers set a tag, timestamp and
 * typed properties on one object. The tag is stored as a string property named "Tag" and parsed
 * back into EventTag on read, falling back to None if it is missing or unparsable. SetProperty
 * routes each supported CLR type to the library's long, double or string setters and throws for
 * any other type.
 */
using System;
using LearningTools.Telemetry;

namespace Telemetry
{
	/// <summary>
	/// This wraps the Microsoft Telemetry engine log event functionality
	/// </summary>
	class AriaEvent : Microsoft.Applications.Telemetry.EventProperties, IEvent
	{
		private const string EventName = "LearningTools";

		public AriaEvent() : base(EventName)
		{ }

		#region IEvent interface

		DateTime IEvent.Timestamp
		{
			get { return this.Timestamp.Value; }
			set { this.Timestamp = value; }
		}

		LearningTools.Telemetry.EventTag IEvent.Tag
		{
			get
			{
				if (this.Properties.ContainsKey("Tag"))
				{
					try
					{
						return (LearningTools.Telemetry.EventTag)Enum.Parse(typeof(LearningTools.Telemetry.EventTag), this.Properties["Tag"]);
					}
					catch (Exception)
					{ }
				}
				return LearningTools.Telemetry.EventTag.None;
			}
			set { this.SetProperty("Tag", value.ToString(), Microsoft.Applications.Telemetry.PiiType.None); }
		}

		void IEvent.SetProperty(string propName, object propValue)
		{
			// The check ignores case, so "TAG" is refused too; this keeps callers from overwriting
			// the stored tag.
			if (propName.ToLower().Equals("tag"))
			{
				throw new NotSupportedException("The 'Tag' property is already used by the telemetry engine.");
			}
			Type propType = propValue.GetType();
			// Types must match exactly, so short or decimal reach the NotSupportedException below.
			if (propType == typeof(Int32))
			{
				this.SetProperty(propName, (long)(Int32)propValue);
			}
			else if (propType == typeof(Int64))
			{
				this.SetProperty(propName, (long)(Int64)propValue);
			}
			else if (propType == typeof(Double) || propType == typeof(float))
			{
				this.SetProperty(propName, Convert.ToDouble(propValue));
			}
			else if (propType == typeof(String))
			{
				this.SetProperty(propName, (String)propValue);
			}
			else if (propType == typeof(Boolean))
			{
				this.SetProperty(propName, (bool)propValue == true ? 1 : 0);
			}
			else
			{
				throw new NotSupportedException(String.Format("The type of {0} is not supported by the telemetry engine.", "propValue"));
			}
		}

		#endregion

	}
}
