/*
 * Holds one protocol frame in three forms at once: the raw bytes, a header, data and trailer
 * split, and a parsed Structure. It also carries a timestamp, acknowledged, verified and response
 * flags, and an Instruction typed only as object.
 */
using System;

namespace IxviLio
{
	public class Frame
	{
		public DateTime TimeStamp       { get; set; }
		public bool     IsAcknowledged  { get; set; }
		public bool     IsVerified      { get; set; }
		public bool     HasResponse     { get; set; }
		public byte[]   Header          { get; set; }
		public byte[]   Data            { get; set; }
		public byte[]   Trailer         { get; set; }
		public object   Instruction     { get; set; }
		public Structure OrganisedData  { get; set; }
		public byte[]   RawFrame        { get; set; }

		/// <summary>
		/// Nested type, referred to outside as Frame.Structure; unlike HeaderBase, the length is
		/// kept as two separate bytes.
		/// </summary>
		public class Structure
		{
			public byte   Random    { get; set; }
			public byte   Command   { get; set; }
			public byte   Address   { get; set; }
			public byte   Door      { get; set; }
			public byte   LengthL   { get; set; }
			public byte   LengthH   { get; set; }
			public byte[] Data      { get; set; }
			public byte   Checksum  { get; set; }
		}
	}
}
