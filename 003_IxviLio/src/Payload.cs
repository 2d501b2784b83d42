/*
 * Pairs request bytes and a description with a Frame response; the empty constructor leaves all
 * three null.
 */
namespace IxviLio
{
	public class Payload
	{
		public Payload()
		{

		}

		public Payload(byte[] Data, string Description)
		{
			Request = Data;
			this.Description = Description;
		}

		public string Description { get; set; }

		public byte[] Request { get; set; }

		public Frame   Response { get; set; }
	}
}
