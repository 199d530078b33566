// Stand-in for the vendor SDK's enterprise data model (KeeperSecurity.Enterprise). The loader reads
// from the cloud stand-in, which is not part of this stand-in yet: Load fails with KeeperApiException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using KeeperSecurity.Authentication;

namespace KeeperSecurity.Enterprise
{
    public enum UserStatus { Active, Invited, Locked, Disabled }

    public class EnterpriseNode
    {
        public long Id { get; set; }
        public long ParentNodeId { get; set; }
        public long BridgeId { get; set; }
        public string EncryptedData { get; set; }
        public List<long> Subnodes { get; } = new List<long>();
    }

    public class EnterpriseUser
    {
        public long Id { get; set; }
        public long ParentNodeId { get; set; }
        public string Email { get; set; }
        public long AccountShareExpiration { get; set; }
        public string KeyType { get; set; }
        public string EncryptedData { get; set; }
        public UserStatus UserStatus { get; set; }
    }

    public class EnterpriseTeam
    {
        public string Uid { get; set; }
        public long ParentNodeId { get; set; }
        public string Name { get; set; }
        public bool RestrictEdit { get; set; }
        public bool RestrictSharing { get; set; }
        public bool RestrictView { get; set; }
        public byte[] TeamKey { get; set; }
    }

    public class EnterpriseRole
    {
        public long Id { get; set; }
        public long ParentNodeId { get; set; }
        public string EncryptedData { get; set; }
        public bool NewUserInherit { get; set; }
        public bool VisibleBelow { get; set; }
    }

    public class EnterpriseQueuedTeam
    {
        public string Uid { get; set; }
        public long ParentNodeId { get; set; }
        public string Name { get; set; }
        public string EncryptedData { get; set; }
    }

    public class EnterpriseManagedCompany
    {
        public int EnterpriseId { get; set; }
        public string EnterpriseName { get; set; }
        public string ProductId { get; set; }
        public bool IsExpired { get; set; }
    }

    public abstract class EnterpriseDataPlugin
    {
    }

    public class EnterpriseData : EnterpriseDataPlugin
    {
        internal readonly Dictionary<long, EnterpriseNode> NodeMap = new Dictionary<long, EnterpriseNode>();
        internal readonly List<EnterpriseUser> UserList = new List<EnterpriseUser>();
        internal readonly List<EnterpriseTeam> TeamList = new List<EnterpriseTeam>();
        internal readonly List<Tuple<string, long>> TeamUsers = new List<Tuple<string, long>>();

        public IEnumerable<EnterpriseNode> Nodes => NodeMap.Values;
        public IEnumerable<EnterpriseUser> Users => UserList;
        public IEnumerable<EnterpriseTeam> Teams => TeamList;
        public int UserCount => UserList.Count;
        public int TeamCount => TeamList.Count;
        public bool TryGetNode(long id, out EnterpriseNode node) => NodeMap.TryGetValue(id, out node);
        public IEnumerable<long> GetUsersForTeam(string teamUid) => TeamUsers.Where(x => x.Item1 == teamUid).Select(x => x.Item2);
    }

    public class RoleData : EnterpriseDataPlugin
    {
        internal readonly List<EnterpriseRole> RoleList = new List<EnterpriseRole>();
        internal readonly List<Tuple<long, long>> RoleUsers = new List<Tuple<long, long>>();
        internal readonly List<global::Enterprise.ManagedNode> ManagedNodes = new List<global::Enterprise.ManagedNode>();

        public IEnumerable<EnterpriseRole> Roles => RoleList;
        public int RoleCount => RoleList.Count;
        public IEnumerable<long> GetUsersForRole(long roleId) => RoleUsers.Where(x => x.Item1 == roleId).Select(x => x.Item2);
        public IEnumerable<global::Enterprise.ManagedNode> GetManagedNodes() => ManagedNodes;
    }

    public class QueuedTeamData : EnterpriseDataPlugin
    {
        internal readonly List<EnterpriseQueuedTeam> QueuedTeamList = new List<EnterpriseQueuedTeam>();
        internal readonly List<Tuple<string, long>> QueuedUsers = new List<Tuple<string, long>>();

        public IEnumerable<EnterpriseQueuedTeam> QueuedTeams => QueuedTeamList;
        public int QueuedTeamCount => QueuedTeamList.Count;
        public IEnumerable<long> GetQueuedUsersForTeam(string teamUid) => QueuedUsers.Where(x => x.Item1 == teamUid).Select(x => x.Item2);
    }

    public class UserAliasData : EnterpriseDataPlugin
    {
        internal readonly List<Tuple<long, string>> Aliases = new List<Tuple<long, string>>();

        public IEnumerable<string> GetAliasesForUser(long userId) => Aliases.Where(x => x.Item1 == userId).Select(x => x.Item2);
    }

    public class ManagedCompanyData : EnterpriseDataPlugin
    {
        public IEnumerable<EnterpriseManagedCompany> ManagedCompanies { get; internal set; }
    }

    public class EnterpriseLoader
    {
        public EnterpriseLoader(IAuthentication auth, params EnterpriseDataPlugin[] plugins)
        {
            Auth = auth;
            Plugins = plugins;
        }

        public IAuthentication Auth { get; }
        internal EnterpriseDataPlugin[] Plugins { get; }
        public byte[] TreeKey { get; internal set; }
        public string EnterpriseName { get; internal set; }

        public Task Load() =>
            throw new KeeperApiException("server_unavailable", "The cloud server cannot be reached.");
    }

    public class ManagedCompanyAuth : AuthCommon
    {
        public ManagedCompanyAuth() : base(null)
        {
        }

        public byte[] TreeKey { get; internal set; }

        public Task LoginToManagedCompany(EnterpriseLoader mspLoader, int mcEnterpriseId) =>
            throw new KeeperApiException("server_unavailable", "The cloud server cannot be reached.");
    }
}
