/*
 * Verification modes with display text, whose numbers are explicit and out of declaration order,
 * so reordering members leaves them unchanged.
 */
using System;
using System.ComponentModel;

namespace IxviLio
{
    public enum VerificationMode
    {
        /// <summary>
        /// No member is zero, so default(VerificationMode) matches none of the named modes.
        /// </summary>
        [Description("Card")]
        SingleCard = 1,
        [Description("PIN")]
        Pin = 8,
        [Description("Card or PIN")]
        CardOrPin = 9,
        [Description("Card & PIN")]
        CardAndPin = 2,
        [Description("First Card")]
        FirstCard = 16,
        [Description("Double Card")]
        DoubleCard = 4,
        [Description("Alarm Timer")]
        AlarmTimer = 7,
        [Description("Door Timer")]
        DoorTimer = 3,
    }
}
