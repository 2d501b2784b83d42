/*
 * Holds one logged event as settable properties: record, lift controller, floor and event IDs, a
 * reader number, card number and timestamp.
 */
using System;

namespace AccessControlLibrary.LiftController
{
    public class EventRecord
    {
        public int EventRecordID { get; set; }

        public int LiftControllerID { get; set; }

        public int FloorID { get; set; }

        public int Reader { get; set; }

        public int CardNumber { get; set; }

        public int EventID { get; set; }

        public DateTime Time { get; set; }
    }
}
