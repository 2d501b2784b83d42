/*
 * Adds to System.Timers.Timer a Tag property that holds any object; both constructors defer to the
 * base timer.
 */
using System.Timers;

namespace AccessControlUI
{
    public class SoltedexTimer : Timer
	{
		private object _tag;
		public object Tag
		{
			get { return _tag; }
			set { _tag = value; }
		}

		public SoltedexTimer() : base() { }

		public SoltedexTimer(double milliseconds) : base(milliseconds) { }
	}
}
