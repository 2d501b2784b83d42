/*
 * Relay states, where zero is RelayActivated, so an unset value reads as activated.
 */
using System.ComponentModel;

namespace IxviLio
{
    public enum RelayEnum
    {
        [Description("Relay Activated")]
        RelayActivated = 0,
        [Description("Relay Deactivated")]
        RelayDeactivated = 1
    }
}
