/*
 * Controller capability flags, counts and per-door state lists, as the ControllerFunctions object
 * carried by a door heartbeat. Every setter is internal, so code outside this assembly can only
 * read these values.
 */
using System.Collections.Generic;

namespace IxviLio
{
	public class ControllerFunctions
	{
		public bool                      CardOrPin            { get; internal set; }
		public bool                      CardValidity         { get; internal set; }
		/// <summary>
		/// The three lists have no initializer and stay null until assembly code sets them, so
		/// check before indexing; nothing here ties their lengths to DoorCount.
		/// </summary>
		public List<DoorContactEnum>     DoorContactState     { get; internal set; }
		public int                       DoorCount            { get; internal set; }
		public List<DoorLockEnum>        DoorLockState        { get; internal set; }
		public bool                      DoorMonitoring       { get; internal set; }
		public List<RelayEnum>           DoorRelayState       { get; internal set; }
		public int                       MaxBatchCardUpload   { get; internal set; }
		public bool                      NameFunction         { get; internal set; }
		public bool                      PinHas4Bytes         { get; internal set; }
	}
}
