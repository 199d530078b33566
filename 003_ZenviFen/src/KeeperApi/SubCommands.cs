/*
 * Request bodies for the sub-commands, one class per shape, whose DataMember names give the
 * snake_case keys sent on the wire. Every class has a command string that the caller fills in; the
 * team and enterprise-user commands inherit it and their id from TeamCommand or
 * EnterpriseUserCommand. Members marked EmitDefaultValue = false are dropped when null, zero or
 * false, while the rest are always written, even as null, 0 or false. The data-contract serializer
 * writes base-class members before derived ones.
 */
using System.Runtime.Serialization;

namespace ZenviFen.KeeperApi
{
    /// <summary>
    /// The sub-commands of the "execute" command.
    /// </summary>
    [DataContract]
    public class NodeAddUpdateCommand : IExecuteSubCommand
    {
        [DataMember(Name = "command", EmitDefaultValue = false)] public string Command { get; set; }
        /// <summary>
        /// node_id is always written, even as 0, while a parent_id of 0 and a null encrypted_data
        /// are left out.
        /// </summary>
        [DataMember(Name = "node_id")] public long NodeId { get; set; }
        [DataMember(Name = "parent_id", EmitDefaultValue = false)] public long ParentId { get; set; }
        [DataMember(Name = "encrypted_data", EmitDefaultValue = false)] public string EncryptedData { get; set; }
    }

    [DataContract]
    public class NodeDeleteCommand : IExecuteSubCommand
    {
        [DataMember(Name = "command", EmitDefaultValue = false)] public string Command { get; set; }
        [DataMember(Name = "node_id")] public long NodeId { get; set; }
    }

    [DataContract]
    public class RoleDeleteCommand : IExecuteSubCommand
    {
        [DataMember(Name = "command", EmitDefaultValue = false)] public string Command { get; set; }
        [DataMember(Name = "role_id")] public long RoleId { get; set; }
    }

    [DataContract]
    public class RoleMembershipCommand : IExecuteSubCommand
    {
        [DataMember(Name = "command", EmitDefaultValue = false)] public string Command { get; set; }
        [DataMember(Name = "role_id")] public long RoleId { get; set; }
        [DataMember(Name = "enterprise_user_id")] public long EnterpriseUserId { get; set; }
        /// <summary>
        /// The four key members are dropped when null, so a membership with no keys carries only
        /// command, role_id and enterprise_user_id.
        /// </summary>
        [DataMember(Name = "tree_key", EmitDefaultValue = false)] public string TreeKey { get; set; }
        [DataMember(Name = "tree_key_type", EmitDefaultValue = false)] public string TreeKeyType { get; set; }
        [DataMember(Name = "role_admin_key", EmitDefaultValue = false)] public string RoleAdminKey { get; set; }
        [DataMember(Name = "role_admin_key_type", EmitDefaultValue = false)] public string RoleAdminKeyType { get; set; }
    }

    [DataContract]
    public class TeamCommand : IExecuteSubCommand
    {
        [DataMember(Name = "command", EmitDefaultValue = false)] public string Command { get; set; }
        /// <summary>
        /// team_uid is written even when null, in this class and in every subclass.
        /// </summary>
        [DataMember(Name = "team_uid")] public string TeamUid { get; set; }
    }

    [DataContract]
    public class TeamAddCommand : TeamCommand
    {
        [DataMember(Name = "team_name")] public string TeamName { get; set; }
        /// <summary>
        /// The three restrict flags and manage_only have no EmitDefaultValue setting, so false
        /// values are still sent, while each key string is sent only when set.
        /// </summary>
        [DataMember(Name = "restrict_edit")] public bool RestrictEdit { get; set; }
        [DataMember(Name = "restrict_share")] public bool RestrictShare { get; set; }
        [DataMember(Name = "restrict_view")] public bool RestrictView { get; set; }
        [DataMember(Name = "node_id")] public long NodeId { get; set; }
        [DataMember(Name = "team_key", EmitDefaultValue = false)] public string TeamKey { get; set; }
        [DataMember(Name = "manage_only")] public bool ManageOnly { get; set; }
        [DataMember(Name = "encrypted_team_key", EmitDefaultValue = false)] public string EncryptedTeamKey { get; set; }
        [DataMember(Name = "ecc_public_key", EmitDefaultValue = false)] public string EccPublicKey { get; set; }
        [DataMember(Name = "ecc_private_key", EmitDefaultValue = false)] public string EccPrivateKey { get; set; }
        [DataMember(Name = "public_key", EmitDefaultValue = false)] public string RsaPublicKey { get; set; }
        [DataMember(Name = "private_key", EmitDefaultValue = false)] public string RsaPrivateKey { get; set; }
    }

    [DataContract]
    public class TeamUpdateCommand : TeamCommand
    {
        /// <summary>
        /// Unlike TeamAddCommand, this carries no key members: team_name, node_id and the three
        /// restrict flags are always written, null, 0 or false included.
        /// </summary>
        [DataMember(Name = "team_name")] public string TeamName { get; set; }
        [DataMember(Name = "node_id")] public long NodeId { get; set; }
        [DataMember(Name = "restrict_edit")] public bool RestrictEdit { get; set; }
        [DataMember(Name = "restrict_share")] public bool RestrictShare { get; set; }
        [DataMember(Name = "restrict_view")] public bool RestrictView { get; set; }
    }

    [DataContract]
    public class TeamQueueCommand : TeamCommand
    {
        /// <summary>
        /// team_name is always written, encrypted_data only when set.
        /// </summary>
        [DataMember(Name = "team_name")] public string TeamName { get; set; }
        [DataMember(Name = "encrypted_data", EmitDefaultValue = false)] public string EncryptedData { get; set; }
    }

    [DataContract]
    public class TeamMembershipCommand : IExecuteSubCommand
    {
        [DataMember(Name = "command", EmitDefaultValue = false)] public string Command { get; set; }
        [DataMember(Name = "team_uid")] public string TeamUid { get; set; }
        [DataMember(Name = "enterprise_user_id")] public long EnterpriseUserId { get; set; }
        /// <summary>
        /// user_type is an int that is always written, 0 included, while the team key pair is left
        /// out when null.
        /// </summary>
        [DataMember(Name = "user_type")] public int UserType { get; set; }
        [DataMember(Name = "team_key", EmitDefaultValue = false)] public string TeamKey { get; set; }
        [DataMember(Name = "team_key_type", EmitDefaultValue = false)] public string TeamKeyType { get; set; }
    }

    [DataContract]
    public class EnterpriseUserCommand : IExecuteSubCommand
    {
        [DataMember(Name = "command", EmitDefaultValue = false)] public string Command { get; set; }
        /// <summary>
        /// Subclasses inherit command and enterprise_user_id; enterprise_user_id is written even
        /// when 0.
        /// </summary>
        [DataMember(Name = "enterprise_user_id")] public long EnterpriseUserId { get; set; }
    }

    [DataContract]
    public class EnterpriseUserAddUpdateCommand : EnterpriseUserCommand
    {
        /// <summary>
        /// node_id is always written; encrypted_data, key_type and enterprise_user_username are
        /// written only when set.
        /// </summary>
        [DataMember(Name = "node_id")] public long NodeId { get; set; }
        [DataMember(Name = "encrypted_data", EmitDefaultValue = false)] public string EncryptedData { get; set; }
        [DataMember(Name = "key_type", EmitDefaultValue = false)] public string KeyType { get; set; }
        [DataMember(Name = "enterprise_user_username", EmitDefaultValue = false)] public string EnterpriseUserUsername { get; set; }
    }

    [DataContract]
    public class EnterpriseUserLockCommand : EnterpriseUserCommand
    {
        /// <summary>
        /// Lock is a string here, unlike the int Lock of KeeperUser, and is written even when null;
        /// delete_if_pending is sent only when true.
        /// </summary>
        [DataMember(Name = "lock")] public string Lock { get; set; }
        [DataMember(Name = "delete_if_pending", EmitDefaultValue = false)] public bool DeleteIfPending { get; set; }
    }
}
