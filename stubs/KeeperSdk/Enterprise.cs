// Stand-in for the vendor SDK's enterprise data model (KeeperSecurity.Enterprise). The loader reads
// the logged-in enterprise from the in-process cloud server's state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using KeeperSecurity.Authentication;
using KeeperSecurity.Utils;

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

        /// <summary>
        /// The SDK's loader gets enterprise data from the Keeper servers. This stub fills the
        /// plugins inside one synchronous call and returns an already completed task, so any
        /// exception is thrown by Load itself rather than by awaiting the task. One example is
        /// First finding no enterprise for the session's id.
        /// </summary>
        public Task Load()
        {
            // An IAuthentication that is not an AuthCommon makes this cast throw
            // InvalidCastException. The SDK's loader takes any authenticated session, but this
            // stub needs AuthCommon to reach the cloud state through OnServer.
            var auth = (AuthCommon)Auth;
            auth.OnServer(state =>
            {
                var enterprise = state.Enterprises.First(x => x.Id == auth.EnterpriseId);
                TreeKey = CloudServer.TreeKey(enterprise);
                EnterpriseName = enterprise.Name;
                var users = state.Users.Where(x => x.EnterpriseId == enterprise.Id).ToList();
                foreach (var plugin in Plugins)
                {
                    switch (plugin)
                    {
                        case EnterpriseData data:
                            data.NodeMap.Clear();
                            foreach (var n in state.Nodes.Where(x => x.EnterpriseId == enterprise.Id))
                                data.NodeMap[n.Id] = new EnterpriseNode { Id = n.Id, ParentNodeId = n.ParentId, BridgeId = n.BridgeId, EncryptedData = n.EncryptedData };
                            foreach (var n in data.NodeMap.Values.Where(x => data.NodeMap.ContainsKey(x.ParentNodeId)))
                                data.NodeMap[n.ParentNodeId].Subnodes.Add(n.Id);
                            data.UserList.Clear();
                            data.UserList.AddRange(users.Select(u => new EnterpriseUser
                            {
                                Id = u.Id, ParentNodeId = u.NodeId, Email = u.Email, KeyType = u.KeyType, EncryptedData = u.EncryptedData,
                                UserStatus = u.Lock == 1 ? UserStatus.Locked : u.Lock == 2 ? UserStatus.Disabled : u.Status == "invited" ? UserStatus.Invited : UserStatus.Active,
                            }));
                            data.TeamList.Clear();
                            data.TeamList.AddRange(state.Teams.Where(x => x.EnterpriseId == enterprise.Id && !x.Queued).Select(t => new EnterpriseTeam
                            {
                                Uid = t.Uid, ParentNodeId = t.NodeId, Name = t.Name, RestrictEdit = t.RestrictEdit, RestrictSharing = t.RestrictShare, RestrictView = t.RestrictView,
                                TeamKey = t.EncryptedTeamKey == null ? null : CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(t.EncryptedTeamKey), TreeKey),
                            }));
                            data.TeamUsers.Clear();
                            data.TeamUsers.AddRange(state.Links.Where(x => x.Kind == "team" && data.TeamList.Any(t => t.Uid == x.Owner)).Select(x => Tuple.Create(x.Owner, x.UserId)));
                            break;
                        case RoleData roles:
                            roles.RoleList.Clear();
                            roles.RoleList.AddRange(state.Roles.Where(x => x.EnterpriseId == enterprise.Id).Select(r => new EnterpriseRole
                                { Id = r.Id, ParentNodeId = r.NodeId, EncryptedData = r.EncryptedData, NewUserInherit = r.NewUserInherit, VisibleBelow = r.VisibleBelow }));
                            roles.RoleUsers.Clear();
                            roles.RoleUsers.AddRange(state.Links.Where(x => x.Kind == "role" && roles.RoleList.Any(r => r.Id.ToString() == x.Owner)).Select(x => Tuple.Create(long.Parse(x.Owner), x.UserId)));
                            roles.ManagedNodes.Clear();
                            roles.ManagedNodes.AddRange(state.ManagedNodes.Where(x => roles.RoleList.Any(r => r.Id == x.RoleId)).Select(x => new global::Enterprise.ManagedNode
                                { RoleId = x.RoleId, ManagedNodeId = x.NodeId, CascadeNodeManagement = x.Cascade }));
                            break;
                        case QueuedTeamData queued:
                            queued.QueuedTeamList.Clear();
                            queued.QueuedTeamList.AddRange(state.Teams.Where(x => x.EnterpriseId == enterprise.Id && x.Queued).Select(t => new EnterpriseQueuedTeam
                                { Uid = t.Uid, ParentNodeId = t.NodeId, Name = t.Name, EncryptedData = t.EncryptedData }));
                            queued.QueuedUsers.Clear();
                            queued.QueuedUsers.AddRange(state.Links.Where(x => x.Kind == "queued").Select(x => Tuple.Create(x.Owner, x.UserId)));
                            break;
                        case UserAliasData aliases:
                            aliases.Aliases.Clear();
                            aliases.Aliases.AddRange(state.Links.Where(x => x.Kind == "alias" && users.Any(u => u.Id == x.UserId)).Select(x => Tuple.Create(x.UserId, x.Owner)));
                            break;
                        case ManagedCompanyData companies:
                            companies.ManagedCompanies = state.Enterprises.Where(x => x.ParentId == enterprise.Id).Select(x => new EnterpriseManagedCompany
                                { EnterpriseId = x.Id, EnterpriseName = x.Name, ProductId = x.ProductId, IsExpired = x.Expired }).ToList();
                            break;
                    }
                }
                return true;
            });
            return Task.CompletedTask;
        }
    }

    public class ManagedCompanyAuth : AuthCommon
    {
        public ManagedCompanyAuth() : base(null)
        {
        }

        public byte[] TreeKey { get; internal set; }

        /// Opens a session in a managed company of the enterprise the loader's session is logged in to.
        public Task LoginToManagedCompany(EnterpriseLoader mspLoader, int mcEnterpriseId)
        {
            var msp = (AuthCommon)mspLoader.Auth;
            // Like Load, this stub sets up the session synchronously, where the SDK asks the
            // Keeper servers. A company id that is missing or whose parent is not the session's
            // enterprise throws KeeperApiException from this call directly, not from the returned
            // task.
            msp.OnServer(state =>
            {
                var mc = state.Enterprises.FirstOrDefault(x => x.Id == mcEnterpriseId && x.ParentId == msp.EnterpriseId);
                if (mc == null) throw new KeeperApiException("access_denied", $"Managed company {mcEnterpriseId} not found");
                SetSession(state.Accounts.First(x => x.Username == msp.Username), mc.Id);
                TreeKey = CloudServer.TreeKey(mc);
                return true;
            });
            KeeperEndpoint = msp.KeeperEndpoint;
            DeviceToken = msp.DeviceToken;
            return Task.CompletedTask;
        }
    }
}
