/*
 * Extends the basic heartbeat with a ControllerFunctions object, which starts null.
 */
namespace IxviLio
{
	public class DoorControllerHeartbeat : HeartbeatResponse
	{
		public ControllerFunctions ControllerFunctions { get; set; }
	}
}
