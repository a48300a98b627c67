/*
 * Enumerations shared across the messenger: input masks, sixteen colours, event kinds, presence
 * levels, update kinds, message kinds and package kinds.
 */
using System;
using log4net;
namespace InternalInstantMessenger
{
	public enum Mask
	{
		None = 0,
		DateOnly,
		PhoneWithArea,
		IpAddress,
		SSN,
		Decimal,
		Digit
	}

	public enum RtfColor
	{
		Black,
		Maroon,
		Green,
		Olive,
		Navy,
		Purple,
		Teal,
		Gray,
		Silver,
		Red,
		Lime,
		Yellow,
		Blue,
		Fuchsia,
		Aqua,
		White
	}

	public enum EventType
	{
		MessageEvent,
		FileEvent,
		PeerAddRequestEvent,
		StatusChange
	}

	/// <summary>
	/// Members are listed out of numeric order; Online 0, Offline 1, Away 2 and Busy 3 match the
	/// first four UpdateType values.
	/// </summary>
	public enum StatusLevel
	{
		Away = 2,
		Busy = 3,
		Online = 0,
		Offline = 1
	}

	public enum UpdateType
	{
		Online = 0,
		Offline,
		Away,
		Busy,
		ScreenName
	}

	public enum MessageType
	{
		Message = 0,
		RemovalNotice
	}

	public enum PackageType
	{
		StatusUpdate = 0,
		FileSendOffer = 1,
		Ping = 2,
		WhiteBoardSessionInit = 8,
		WhiteBoardSessionAccept = 9
	}
}
