/*
 * Data contracts for the bridge, team-key and privilege commands and their responses, with JSON
 * member names fixed by DataMember attributes. Command classes pass their API command name to the
 * AuthenticatedCommand base, and responses extend KeeperApiResponse to carry result, code and
 * message. ApiCommands fills some members after parsing; for example, TreeKey and each bridge's
 * node name are decrypted there.
 */
using System.Runtime.Serialization;

using KeeperSecurity.Commands;

namespace BrivaLin.Api
{
    [DataContract]
    public class BridgesResponse : KeeperApiResponse
    {
        [DataMember(Name = "enterprise_name")]
        public string EnterpriseName { get; set; }

        [DataMember(Name = "public_key")]
        public string PublicKey { get; set; }

        /// <summary>
        /// Base64url text of the tree key, encrypted in the way KeyType selects.
        /// </summary>
        [DataMember(Name = "tree_key")]
        public string EncTreeKey { get; set; }
        
        [DataMember(Name = "key_type")]
        public int KeyType { get; set; }

        [DataMember(Name = "key_id")]
        public int KeyId { get; set; }

        [DataMember(Name = "bridges")]
        public BridgeSeat[] Bridges { get; set; }

        /// <summary>
        /// Not a DataMember, so it is never read from or written to JSON. GetAvailableBridges fills
        /// it with the decrypted tree key bytes.
        /// </summary>
        public byte[] TreeKey { get; set; }
    }

    [DataContract]
    public class GetAvailableBridgesCommand : AuthenticatedCommand
    {
        public GetAvailableBridgesCommand() : base("get_available_bridges")
        {
        }

        [DataMember(Name = "ip", EmitDefaultValue = false)]
        public string LocalIP { get; set; }
    }

    [DataContract]
    public class RegisterBridgeCommand : AuthenticatedCommand
    {
        public RegisterBridgeCommand() : base("register_bridge")
        {

        }

        [DataMember(Name = "bridge_id")]
        public long BridgeId { get; set; }

        /// <summary>
        /// Base64url form of the transmission key, already wrapped by RegisterBridge.
        /// </summary>
        [DataMember(Name = "transmission_key")]
        public string TransmissionKey { get; set; }
        
        /// <summary>
        /// Base64url text of the UTF-8 code, AES v1 encrypted with the raw transmission key. It is
        /// omitted when no code is set.
        /// </summary>
        [DataMember(Name = "verification_code", EmitDefaultValue = false)]
        public string VerificationCode { get; set; }

        [DataMember(Name = "ip", EmitDefaultValue = false)]
        public string LocalIP { get; set; }
    }

    [DataContract]
    public class TeamKey
    {
        [DataMember(Name = "team_uid")]
        public string TeamUID { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "type")]
        public int KeyType { get; set; }

        [DataMember(Name = "result_code")]
        public string resultCode { get; set; }
    }

    [DataContract]
    public class TeamKeysCommand : AuthenticatedCommand
    {
        /// <summary>
        /// A null array drops the "teams" member from the request.
        /// </summary>
        [DataMember(Name = "teams", EmitDefaultValue = false)]
        public string[] teams;

        public TeamKeysCommand() : base("team_get_keys")
        {
        }
    }

    [DataContract]
    public class TeamKeysResponse : KeeperApiResponse
    {
        [DataMember(Name = "keys")]
        public TeamKey[] TeamKeys { get; set; }
    }

    [DataContract]
    public class RegisterBridgeResponse : KeeperApiResponse
    {
        [DataMember(Name = "tree_key")]
        public string TreeKey { get; set; }

        [DataMember(Name = "enterprise_name")]
        public string EnterpriseName { get; set; }

        [DataMember(Name = "root_node")]
        public long RootNodeID { get; set; }
    }

    [DataContract]
    public class Privilege
    {
        [DataMember(Name = "privilege", EmitDefaultValue = false)]
        public string Key { get; set; }

        /// <summary>
        /// With EmitDefaultValue off, a false value is left out on write, and an absent member
        /// reads back as false.
        /// </summary>
        [DataMember(Name = "permitted", EmitDefaultValue = false)]
        public bool Permitted { get; set; }
    }

    [DataContract]
    public class CheckPrivilegesCommand : AuthenticatedCommand
    {
        /// <summary>
        /// Public fields rather than properties, which the data contract serializer handles the
        /// same way.
        /// </summary>
        [DataMember(Name = "node_id")] public long node_id;

        [DataMember(Name = "privileges")] public string[] privileges;

        public CheckPrivilegesCommand() : base("check_privileges")
        {
        }
    }

    [DataContract]
    public class CheckPrivilegesResponse : KeeperApiResponse
    {
        [DataMember(Name = "privileges")] public Privilege[] Privileges { get; set; }
    }

    /// <summary>
    /// Only "displayname" is mapped; other members in the decrypted node JSON are ignored when it
    /// is read.
    /// </summary>
    [DataContract]
    public class EnterpriseEntityData
    {
        [DataMember(Name = "displayname")]
        public string DisplayName { get; set; }
    }
}
