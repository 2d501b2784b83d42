/*
 * Carries card and controller IDs, an EventsToFollow count and a boolean state.
 */
namespace IxviLio
{
	public class CardStateEventResponse
	{
		public int CardID           { get; set; }
		public int ControllerID     { get; set; }
		public int EventsToFollow   { get; set; }
		public bool State           { get; set; }
	}
}
