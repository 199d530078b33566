/*
 * Holds the bridge registration record. The constructor fills placeholder values: -1 ids, empty
 * strings and the "Unregistered" enterprise name. Only the four members with named DataMember
 * attributes are serialized; the name, host and account properties are not.
 */
using System.Runtime.Serialization;

namespace BrivaLin
{
    [DataContract]
    public class BridgeSeat
    {
        public BridgeSeat()
        {
            this.BridgeId = -1;
            this.NodeId = -1;
            this.NodeData = string.Empty;
            this.NodeName = string.Empty;
            this.EnterpriseName = "Unregistered";
            this.AdminAccountName = string.Empty;
            this.KeeperHost = string.Empty;
        }

        /// <summary>
        /// EmitDefaultValue = false leaves a member out only when it holds its type default, which
        /// is 0 for a long. The -1 placeholder is still written.
        /// </summary>
        [DataMember(Name = "bridge_id", EmitDefaultValue = false)]
        public long BridgeId { get; set; }

        [DataMember(Name = "node_id", EmitDefaultValue = false)]
        public long NodeId { get; set; }

        [DataMember(Name = "node_data", EmitDefaultValue = false)]
        public string NodeData { get; set; }

        [DataMember(Name = "verification_code", EmitDefaultValue = false)]
        public string VerificationCode { get; set; }

        public string EnterpriseName { get; set; }
        public string AdminAccountName { get; set; }
        public string NodeName { get; set; }
        public string KeeperHost { get; set; }
    }
}
