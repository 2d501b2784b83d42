/*
 * Door contact readings, where zero means no reading is available and is the default.
 */
using System.ComponentModel;

namespace IxviLio
{
    public enum DoorContactEnum
    {
        [Description("N/A")]
        NotAvailable = 0,
        [Description("Closed")]
        Closed = 1,
        [Description("Open")]
        Open = 2,
    }
}
