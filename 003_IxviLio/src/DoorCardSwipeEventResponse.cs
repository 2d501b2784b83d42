/*
 * Adds a door number to the shared swipe event fields.
 */
namespace IxviLio
{
	public class DoorCardSwipeEventResponse : CardSwipeEventResponse
	{
		public int DoorNumber { get; set; }
	}
}
