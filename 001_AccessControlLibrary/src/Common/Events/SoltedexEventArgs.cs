using System;

namespace AccessControlLibrary.Common.Events
{
    /// <summary>Event data that carries one item.</summary>
    public class SoltedexEventArgs<T> : EventArgs
    {
        public T Item { get; }

        public SoltedexEventArgs(T item)
        {
            Item = item;
        }
    }
}
