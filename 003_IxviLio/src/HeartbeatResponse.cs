/*
 * Base for the door and elevator heartbeats: controller ID and time.
 */
using System;

namespace IxviLio
{
	public class HeartbeatResponse
	{
		public int ControllerID { get; set; }
		public DateTime Time { get; set; }
	}
}
