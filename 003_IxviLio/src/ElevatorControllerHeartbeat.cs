/*
 * Heartbeat for elevators, whose relay list and batch limit are settable only inside this
 * assembly.
 */
using System.Collections.Generic;

namespace IxviLio
{
	public class ElevatorControllerHeartbeat : HeartbeatResponse
	{
		public List<RelayEnum>    ElevatorRelayState { get; internal set; }
		public int                MaxBatchCardUpload { get; internal set; }
	}
}
