/*
 * Mutable record for one card: name, door byte array, number, PIN string and a DateTime.
 */
using System;

namespace IxviLio
{
	public class CardDetails
	{
		public string   Name        { get; set; }
		public byte[]   AuthDoor    { get; set; }
		public int      CardNumber  { get; set; }
		public string   Pin         { get; set; }
		public DateTime ValidUntil  { get; set; }
	}
}
