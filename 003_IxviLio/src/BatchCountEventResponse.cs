/*
 * Holds a controller ID paired with an integer Uploaded count.
 */
namespace IxviLio
{
	public class BatchCountEventResponse
	{
		public int ControllerID { get; set; }
		public int Uploaded { get; set; }
	}
}
