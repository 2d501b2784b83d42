/*
 * Shared shape for swipe events; the door and elevator variants subclass it to add location
 * fields.
 */
using System;

namespace IxviLio
{
	public class CardSwipeEventResponse
	{
		public int CardNumber { get; set; }
		public int ControllerID { get; set; }
		public byte EventID { get; set; }
		public byte Serial { get; set; }
		public int EventsToFollow { get; set; }
		public DateTime Time { get; set; }
	}
}
