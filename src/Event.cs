using System;

namespace InternalInstantMessenger
{
	/// <summary>
	/// What a listener hands its subscribers: the kind of arrival and what arrived
	/// (a MessageInfo, a discovered peer's ClientInfo, or a status or ping notice).
	/// </summary>
	public class Event
	{
		private EventType type;
		private object payload;

		public Event(EventType type)
		{
			this.type = type;
		}

		public object Payload
		{
			get
			{
				return payload;
			}
			set
			{
				payload = value;
			}
		}
	}
}
