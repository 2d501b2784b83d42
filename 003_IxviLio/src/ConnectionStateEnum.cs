/*
 * Names seven connection states, each with a fixed number and display text in a Description
 * attribute.
 */
using System.ComponentModel;

namespace IxviLio
{
    /// <summary>
    /// Represents the state of the connection
    /// </summary>
    public enum ConnectionStateEnum
    {
        /// <summary>
        /// Zero, so an unset field of this type defaults to this state.
        /// </summary>
        [Description("Disconnected")]
        Disconnected = 0,
        [Description("Connected")]
        Connected = 1,
        [Description("Disconnecting")]
        Disconnecting = 2,
        [Description("Connecting")]
        Connecting = 3,
        [Description("Idle")]
        Idle = 4,
        [Description("Disabled")]
        Disabled = 5,
        [Description("Error")]
        Error = 6
    }
}
