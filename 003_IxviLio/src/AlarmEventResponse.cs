/*
 * Plain data holder for one controller alarm event: door, event ID, serial byte and timestamp.
 */
using System;

namespace IxviLio
{
	public class AlarmEventResponse
	{
		public int ControllerID { get; set; }
		public int DoorNumber { get; set; }
		public int EventID { get; set; }
		public int EventsToFollow { get; set; }
		public byte Serial { get; set; }
		public DateTime Time { get; set; }
	}
}
