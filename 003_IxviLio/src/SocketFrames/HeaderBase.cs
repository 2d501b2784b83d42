/*
 * Header fields as single bytes plus a 16-bit Length, so Length holds 0 to 65535.
 */
namespace IxviLio.SocketFrames
{
	public class HeaderBase
	{
		public byte   STX         { get; set; }
		public byte   Random      { get; set; }
		public byte   Command     { get; set; }
		public byte   Address     { get; set; }
		public byte   Door        { get; set; }

		public ushort Length      { get; set; }
	}
}
