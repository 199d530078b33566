/*
 * Plain data classes for enterprise nodes, users, roles and teams, plus link records that pair
 * teams or roles with users, roles with managed nodes, and roles with their keys. The five entity
 * types share IDisplayName and IEncryptedData. Ids tie the types together: NodeId points at a
 * KeeperNode, and TeamUid, RoleId and EnterpriseUserId join the link records to their entities.
 * Only KeeperRole carries data-contract names for serialization. The one method gathers role ids
 * from managed-node links.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using BrivaLin.Data;

namespace ZenviFen.KeeperApi
{
    /// <summary>
    /// Cloud-side views of the enterprise, built by BridgeEndpoint from the loaded enterprise data.
    /// </summary>
    public class KeeperNode : IDisplayName, IEncryptedData
    {
        public long NodeId { get; set; }
        public long ParentId { get; set; }
        public long BridgeId { get; set; }
        public string EncryptedData { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// KeeperUser and KeeperQueuedTeam are the two types here that implement IKSEntity, and both
    /// carry ADGUID and DNPath alongside it.
    /// </summary>
    public class KeeperUser : IDisplayName, IEncryptedData, IKSEntity
    {
        public long EnterpriseUserId { get; set; }
        public long NodeId { get; set; }
        public string Username { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// 0 unlocked, 1 locked, 2 disabled.
        /// </summary>
        public int Lock { get; set; }
        public long AccountShareExpiration { get; set; }
        public string KeyType { get; set; }
        public string EncryptedData { get; set; }
        public string DisplayName { get; set; }
        public string ADGUID { get; set; }
        public string DNPath { get; set; }
        /// <summary>
        /// Being a set, Aliases holds each alias once, however often it is added.
        /// </summary>
        public ISet<string> Aliases { get; set; }
    }

    [DataContract]
    public class KeeperRole : IDisplayName, IEncryptedData
    {
        /// <summary>
        /// With EmitDefaultValue = false, a zero id or a false flag is left out of the serialized
        /// role, so a role with NewUserInherit false sends no new_user_inherit key at all.
        /// </summary>
        [DataMember(Name = "role_id", EmitDefaultValue = false)]
        public long RoleId { get; set; }

        [DataMember(Name = "node_id", EmitDefaultValue = false)]
        public long NodeId { get; set; }

        [DataMember(Name = "encrypted_data", EmitDefaultValue = false)]
        public string EncryptedData { get; set; }

        [DataMember(Name = "new_user_inherit", EmitDefaultValue = false)]
        public bool NewUserInherit { get; set; }

        [DataMember(Name = "visible_below", EmitDefaultValue = false)]
        public bool VisibleBelow { get; set; }

        /// <summary>
        /// DisplayName has no DataMember, so it is not part of the role's serialized form.
        /// </summary>
        public string DisplayName { get; set; }
    }

    public class KeeperTeam : IDisplayName, IEncryptedData
    {
        public string TeamUid { get; set; }
        public string Name { get; set; }
        public long NodeId { get; set; }
        public bool RestrictEdit { get; set; }
        public bool RestrictSharing { get; set; }
        public bool RestrictView { get; set; }
        /// <summary>
        /// The team key encrypted with the tree key (AES v2), base64url.
        /// </summary>
        public string EncryptedTeamKey { get; set; }
        public string EncryptedData { get; set; }
        /// <summary>
        /// DisplayName is implemented explicitly on top of Name: reading or writing it through
        /// IDisplayName reads or writes Name, and the class itself shows only Name.
        /// </summary>
        string IDisplayName.DisplayName { get => Name; set => Name = value; }
    }

    public class KeeperQueuedTeam : IDisplayName, IEncryptedData, IKSEntity
    {
        public string TeamUid { get; set; }
        public string Name { get; set; }
        public long NodeId { get; set; }
        public string EncryptedData { get; set; }
        public string ADGUID { get; set; }
        public string DNPath { get; set; }
        string IDisplayName.DisplayName { get => Name; set => Name = value; }
    }

    public class KeeperTeamUser
    {
        public string TeamUid { get; set; }
        public long EnterpriseUserId { get; set; }
    }

    public class KeeperRoleUser
    {
        public long RoleId { get; set; }
        public long EnterpriseUserId { get; set; }
    }

    public class KeeperQueuedTeamUser
    {
        public string TeamUid { get; set; }
        /// <summary>
        /// Unlike KeeperTeamUser, which holds one team and user pair per object, this groups all
        /// enterprise user ids for one team in one array.
        /// </summary>
        public long[] Users { get; set; }
    }

    public class KeeperManagedNode
    {
        public long RoleId { get; set; }
        public long ManagedNodeId { get; set; }
        public bool CascadeNodeManagement { get; set; }
    }

    public class KeeperRoleKey
    {
        public long RoleId { get; set; }
        public string EncryptedKey { get; set; }
        public string KeyType { get; set; }
    }

    public class KeeperRoleKey2
    {
        public long RoleId { get; set; }
        /// <summary>
        /// The role key encrypted with the tree key (AES v2), base64url.
        /// </summary>
        public string RoleKey { get; set; }
    }

    public static class KeeperEntityExtensions
    {
        /// <summary>
        /// Ids of the roles that manage a node: the administrative roles.
        /// </summary>
        public static ISet<long> BuildManagementRoles(this IEnumerable<KeeperManagedNode> managedNodes, IEnumerable<KeeperRole> roles)
        {
            // Collects each distinct RoleId found in managedNodes, so a role managing several
            // nodes appears once: links (role 5, node 1), (role 5, node 2) and (role 7, node 1)
            // give {5, 7}, and no links give an empty set.
            var result = new HashSet<long>();
            foreach (var mn in managedNodes)
            {
                result.Add(mn.RoleId);
            }
            return result;
        }
    }
}
