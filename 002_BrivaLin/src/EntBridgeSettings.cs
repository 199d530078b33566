/*
 * Field-based data contracts matching BridgeSeat and BridgeSettings. Every field is marked
 * DataMember, including the keys and the display names that BridgeSeat does not serialize.
 */
using System.Runtime.Serialization;

namespace BrivaLin
{
    [DataContract]
    public class EntBridgeSeat
    {
        [DataMember] public long BridgeId;
        [DataMember] public long NodeId;
        [DataMember] public string NodeData;
        [DataMember] public string EnterpriseName;
        [DataMember] public string AdminAccountName;
        [DataMember] public string NodeName;
        [DataMember] public string KeeperHost;

        public EntBridgeSeat()
        {
            // The -1 ids and the "Unregistered" enterprise name are the same as BridgeSeat's
            // defaults. A new seat of either kind therefore holds the same values.
            this.BridgeId = -1L;
            this.NodeId = -1L;
            this.NodeData = string.Empty;
            this.EnterpriseName = "Unregistered";
            this.AdminAccountName = string.Empty;
            this.NodeName = string.Empty;
            this.KeeperHost = string.Empty;
        }
    }

    [DataContract]
    public class EntBridgeSettings
    {
        [DataMember] public byte[] TreeKey;
        [DataMember] public byte[] TransmissionKey;
        [DataMember] public EntBridgeSeat Bridge;

        public EntBridgeSettings()
        {
            this.TreeKey = null;
            this.TransmissionKey = null;
            this.Bridge = new EntBridgeSeat();
        }
    }
}
