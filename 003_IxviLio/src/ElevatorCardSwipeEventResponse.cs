/*
 * Extends the swipe event with floor, direction, reader and alarm-record byte fields.
 */
namespace IxviLio
{
	public class ElevatorCardSwipeEventResponse : CardSwipeEventResponse
	{
		public int  FloorNumber   { get; set; }
		public byte Direction     { get; set; }
		public byte Reader        { get; set; }
		public byte IsAlarmRecord { get; set; }
	}
}
