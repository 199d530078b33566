/*
 * Groups the tree and transmission key bytes with a bridge seat. The keys start null, and Bridge
 * starts as a new unregistered BridgeSeat, so it is non-null until it is reassigned.
 */
namespace BrivaLin
{
    public class BridgeSettings
    {
        public BridgeSettings()
        {
            this.TreeKey = null;
            this.TransmissionKey = null;
            this.Bridge = new BridgeSeat();
        }

        public byte[] TreeKey { get; set; }
        public byte[] TransmissionKey { get; set; }
        public BridgeSeat Bridge { get; set; }
    }
}
