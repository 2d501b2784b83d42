/*
 * Plain settings record for one controller: enabled flag, name, type and relay count.
 */
namespace IxviLio
{
    public class ControllerEntry
    {
        public bool Enabled      { get; set; }
        public string Name       { get; set; }
        public ControllerTypeEnum Type      { get; set; }
        public ushort Relays     { get; set; }
    }
}
