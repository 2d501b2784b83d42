/*
 * Door lock states, where Locked is zero and so is the default value.
 */
using System.ComponentModel;

namespace IxviLio
{
    public enum DoorLockEnum
    {
        [Description("Locked")]
        Locked = 0,
        [Description("Unlocked")]
        Unlocked = 1
    }
}
