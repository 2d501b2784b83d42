/*
 * Tells door controllers from elevator controllers, each with its display text.
 */
using System.ComponentModel;

namespace IxviLio
{
    public enum ControllerTypeEnum
    {
        [Description("Standard Door Controller")]
        Door = 0,
        [Description("Elevator Controller")]
        Elevator = 1
    }
}
