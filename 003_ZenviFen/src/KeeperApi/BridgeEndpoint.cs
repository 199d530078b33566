/*
 * Loads enterprise data through an EnterpriseLoader with four data plugins, then exposes the
 * nodes, users, teams, roles, managed nodes and queued teams in the bridge's node subtree as
 * Keeper* transfer objects. GetEnterpriseData must run first. It refreshes the plugins, fetches
 * keys for roles that manage nodes, and rebuilds the set of bridge node ids that the filtered
 * properties read. The properties are deferred LINQ queries over the plugin data, so each
 * enumeration filters and converts again from the current state. Converters pass the loader's tree
 * key to each object's SetObjectEncryptedData, and Dispose releases the authentication object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrivaLin;
using KeeperDirectoryServices.DataAccess;
using KeeperSecurity.Authentication;
using KeeperSecurity.Enterprise;
using BrivaLin.Data;
using KeeperSecurity.Utils;

namespace ZenviFen.KeeperApi
{
    public class BridgeEndpoint : IDisposable
    {
        private readonly BridgeSettings _bridgeSettings;
        private readonly EnterpriseLoader _loader;
        private readonly EnterpriseData _commonData;
        private readonly RoleData _roleData;
        private readonly QueuedTeamData _queuedTeamData;
        private readonly UserAliasData _userAliasData;
        /// <summary>
        /// Role ids whose key request has already completed; the set only grows, so later
        /// GetEnterpriseData calls skip those roles.
        /// </summary>
        private readonly ISet<long> _loadedKeys;
        /// <summary>
        /// Keyed by role id; a later response for the same role replaces its entry.
        /// </summary>
        private readonly Dictionary<long, KeeperRoleKey> _adminRoleKeys;
        private readonly Dictionary<long, KeeperRoleKey2> _adminRoleKey2s;
        /// <summary>
        /// Ids of the bridge node and all its descendants, rebuilt by each GetEnterpriseData call;
        /// until then it is empty and every filtered property yields nothing.
        /// </summary>
        private readonly ISet<long> _bridgeNodes;

        public BridgeEndpoint(IAuthentication auth, BridgeSettings bridgeSettings)
        {
            _bridgeSettings = bridgeSettings;
            _bridgeNodes = new HashSet<long>();
            _commonData = new EnterpriseData();
            _roleData = new RoleData();
            _queuedTeamData = new QueuedTeamData();
            _userAliasData = new UserAliasData();

            // The same plugin instances are kept in fields, so the properties read the objects the
            // loader fills.
            _loader = new EnterpriseLoader(auth, new EnterpriseDataPlugin[]
            {
                _commonData,
                _roleData,
                _queuedTeamData,
                _userAliasData,
            });

            _loadedKeys = new HashSet<long>();
            _adminRoleKeys = new Dictionary<long, KeeperRoleKey>();
            _adminRoleKey2s = new Dictionary<long, KeeperRoleKey2>();
        }

        public async Task GetEnterpriseData()
        {
            await _loader.Load();

            // Only roles that appear in a managed-node record need keys, and ExceptWith drops
            // those already fetched. Example: roles 1, 2 and 3 manage nodes and role 2 was loaded
            // earlier, so only roles 1 and 3 are requested.
            var loadRoleKeys = new HashSet<long>(_roleData.GetManagedNodes().Select(x => x.RoleId));
            loadRoleKeys.ExceptWith(_loadedKeys);
            if (loadRoleKeys.Count > 0)
            {
                var rq = new Enterprise.GetEnterpriseDataKeysRequest();
                rq.RoleId.AddRange(loadRoleKeys);

                var rs = await _loader.Auth.ExecuteAuthRest<Enterprise.GetEnterpriseDataKeysRequest, Enterprise.GetEnterpriseDataKeysResponse>
                    ("enterprise/get_enterprise_data_keys", rq);
                // Recorded only after the request returns, so if it throws, these roles are
                // requested again on the next call.
                _loadedKeys.UnionWith(loadRoleKeys);
                foreach (var reRoleKey in rs.ReEncryptedRoleKey)
                {
                    // Stored as base64url text of the re-encrypted key bytes.
                    _adminRoleKey2s[reRoleKey.RoleId] = new KeeperRoleKey2
                    {
                        RoleId = reRoleKey.RoleId,
                        RoleKey = reRoleKey.EncryptedRoleKey.ToByteArray().Base64UrlEncode(),
                    };
                }
                foreach (var roleKey in rs.RoleKey)
                {
                    var kr = new KeeperRoleKey
                    {
                        RoleId = roleKey.RoleId,
                        EncryptedKey = roleKey.EncryptedKey,
                    };
                    
                    // A key type outside these five cases leaves KeyType unset on the stored
                    // entry.
                    switch (roleKey.KeyType)
                    {
                        case Enterprise.EncryptedKeyType.NoKey:
                            kr.KeyType = "NO_KEY";
                            break;
                        case Enterprise.EncryptedKeyType.EncryptedByDataKey:
                            kr.KeyType = "ENCRYPTED_BY_DATA_KEY";
                            break;
                        case Enterprise.EncryptedKeyType.EncryptedByPublicKey:
                            kr.KeyType = "ENCRYPTED_BY_PUBLIC_KEY";
                            break;
                        case Enterprise.EncryptedKeyType.EncryptedByDataKeyGcm:
                            kr.KeyType = "ENCRYPTED_BY_DATA_KEY_GCM";
                            break;
                        case Enterprise.EncryptedKeyType.EncryptedByPublicKeyEcc:
                            kr.KeyType = "ENCRYPTED_BY_PUBLIC_KEY_ECC";
                            break;
                    }

                    _adminRoleKeys[roleKey.RoleId] = kr;
                }
            }

            // Breadth-first walk: the list doubles as the queue, and ptr advances while subnodes
            // are appended behind it. With NodeId 5 whose subnodes are 6 and 7, where 6 has
            // subnode 8, the list ends as [5, 6, 7, 8]. An id missing from the loaded data stays
            // in the list but adds no children, and a NodeId of 0 or below leaves the list empty.
            var nodes = new List<long>();
            if (NodeId > 0)
            {
                nodes.Add(NodeId);
            }

            for (var ptr = 0; ptr < nodes.Count; ptr++)
            {
                if (_commonData.TryGetNode(nodes[ptr], out var node))
                {
                    nodes.AddRange(node.Subnodes);
                }
            }

            // The readonly set is cleared and refilled in place, so nodes that left the subtree
            // since the last call are dropped.
            _bridgeNodes.Clear();
            _bridgeNodes.UnionWith(nodes);
        }

        /// <summary>
        /// Filtered on the node's own id, whereas users, teams and roles are filtered on their
        /// parent node id.
        /// </summary>
        public IEnumerable<KeeperNode> Nodes =>
            _commonData.Nodes
                .Where(x => _bridgeNodes.Contains(x.Id))
                .Select(ToKeeperNode);

        public IEnumerable<KeeperUser> Users =>
            _commonData.Users
                .Where(x => _bridgeNodes.Contains(x.ParentNodeId))
                .Select(x => ToKeeperUser(x, GetUserAliases(x.Id)));

        /// <summary>
        /// Unlike Users, this is not limited to the bridge subtree.
        /// </summary>
        public IEnumerable<KeeperUser> AllKeeperUsers =>
            _commonData.Users
                .Select(x => ToKeeperUser(x, GetUserAliases(x.Id)));

        /// <summary>
        /// Read straight from the loaded data, with no bridge-node filter applied here; the same
        /// holds for TeamCount, RoleCount and QueuedTeamCount.
        /// </summary>
        public int UserCount => _commonData.UserCount;

        public bool IsBridgeNode(long nodeId)
        {
            return _bridgeNodes.Contains(nodeId);
        }

        public IEnumerable<string> GetUserAliases(long userId)
        {
            return _userAliasData.GetAliasesForUser(userId);
        }

        public IEnumerable<KeeperTeam> Teams =>
            _commonData.Teams
                .Where(x => _bridgeNodes.Contains(x.ParentNodeId))
                .Select(ToKeeperTeam);

        public int TeamCount => _commonData.TeamCount;

        /// <summary>
        /// Yields one pair per team member, so a team with no users yields no rows.
        /// </summary>
        public IEnumerable<KeeperTeamUser> TeamUsers =>
            _commonData.Teams
                .Where(x => _bridgeNodes.Contains(x.ParentNodeId))
                .SelectMany(x => _commonData.GetUsersForTeam(x.Uid), (team, userId) => new KeeperTeamUser
                {
                    TeamUid = team.Uid,
                    EnterpriseUserId = userId,
                });

        public IEnumerable<KeeperRole> Roles =>
            _roleData.Roles
                .Where(x => _bridgeNodes.Contains(x.ParentNodeId))
                .Select(ToKeeperRole);

        public int RoleCount => _roleData.RoleCount;

        public IEnumerable<KeeperRoleUser> RoleUsers =>
            _roleData.Roles
                .Where(x => _bridgeNodes.Contains(x.ParentNodeId))
                .SelectMany(x => _roleData.GetUsersForRole(x.Id), (role, userId) => new KeeperRoleUser
                {
                    RoleId = role.Id,
                    EnterpriseUserId = userId
                });

        /// <summary>
        /// Filtered on the managed node rather than the role's own node, so a role outside the
        /// subtree still appears if it manages a node inside it.
        /// </summary>
        public IEnumerable<KeeperManagedNode> ManagedNodes =>
            _roleData.GetManagedNodes()
                .Where(x => _bridgeNodes.Contains(x.ManagedNodeId))
                .Select(ToKeeperManagedNode);

        /// <summary>
        /// Neither key list is filtered by bridge node; both hold every role key fetched so far.
        /// </summary>
        public IEnumerable<KeeperRoleKey> RoleKeys => _adminRoleKeys.Values;
        public IEnumerable<KeeperRoleKey2> RoleKeys2 => _adminRoleKey2s.Values;

        public IEnumerable<KeeperQueuedTeam> QueuedTeams =>
            _queuedTeamData.QueuedTeams
                .Where(x => _bridgeNodes.Contains(x.ParentNodeId))
                .Select(ToKeeperQueuedTeam);

        public int QueuedTeamCount => _queuedTeamData.QueuedTeamCount;

        /// <summary>
        /// Covers both regular and queued teams in the subtree; a team with no queued users gets an
        /// empty array instead of null.
        /// </summary>
        public IEnumerable<KeeperQueuedTeamUser> QueuedTeamUsers =>
            _commonData.Teams.Where(x => _bridgeNodes.Contains(x.ParentNodeId)).Select(x => x.Uid)
            .Concat(
            _queuedTeamData.QueuedTeams.Where(x => _bridgeNodes.Contains(x.ParentNodeId)).Select(x => x.Uid)
            ).Select(x =>
            {
                var users = _queuedTeamData.GetQueuedUsersForTeam(x);
                return new KeeperQueuedTeamUser
                {
                    TeamUid = x,
                    Users = users?.ToArray() ?? new long[0],
                };
            });

        public IAuthentication Auth => _loader.Auth;
        /// <summary>
        /// Both return 0 when no settings were given, and a NodeId of 0 leaves the bridge subtree
        /// empty.
        /// </summary>
        public long NodeId => _bridgeSettings?.Bridge.NodeId ?? 0;
        public long BridgeId => _bridgeSettings?.Bridge.BridgeId ?? 0;
        /// <summary>
        /// Read from the loader on each access; the converters below use it at the moment they run.
        /// </summary>
        public byte[] TreeKey => _loader.TreeKey;

        private KeeperNode ToKeeperNode(EnterpriseNode node)
        {
            var n = new KeeperNode
            {
                NodeId = node.Id,
                ParentId = node.ParentNodeId,
                BridgeId = node.BridgeId,
                EncryptedData = node.EncryptedData,
            };
            n.SetObjectEncryptedData(TreeKey);
            return n;
        }

        private KeeperUser ToKeeperUser(EnterpriseUser user, IEnumerable<string> aliases)
        {
            var u = new KeeperUser
            {
                EnterpriseUserId = user.Id,
                NodeId = user.ParentNodeId,
                Username = user.Email,
                Status = "active",
                Lock = 0,
                AccountShareExpiration = user.AccountShareExpiration,
                KeyType = user.KeyType,
                EncryptedData = user.EncryptedData,
            };

            // Invited maps to Status inactive. Locked and Disabled keep Status active but set Lock
            // to 1 and 2. Any other status keeps active with Lock 0.
            switch (user.UserStatus)
            {
                case UserStatus.Invited:
                    u.Status = "inactive";
                    break;
                case UserStatus.Locked:
                    u.Lock = 1;
                    break;
                case UserStatus.Disabled:
                    u.Lock = 2;
                    break;
            }

            u.SetObjectEncryptedData(TreeKey);
            // Aliases stay unset when there are none; otherwise they are held case-insensitively,
            // so two aliases that differ only in letter case count once.
            if (aliases?.Any() ?? false)
            {
                u.Aliases = new HashSet<string>(aliases, StringComparer.InvariantCultureIgnoreCase);
            }

            return u;
        }

        private KeeperTeam ToKeeperTeam(EnterpriseTeam team)
        {
            var t = new KeeperTeam
            {
                TeamUid = team.Uid,
                NodeId = team.ParentNodeId,
                RestrictEdit = team.RestrictEdit,
                RestrictSharing = team.RestrictSharing,
                RestrictView = team.RestrictView,
                Name = team.Name,
            };
            // A team without a key leaves EncryptedTeamKey unset; otherwise the key is encrypted
            // with the tree key and base64url-encoded.
            if (team.TeamKey != null)
            {
                t.EncryptedTeamKey = CryptoUtils.EncryptAesV2(team.TeamKey, _loader.TreeKey).Base64UrlEncode();
            }

            t.SetObjectEncryptedData(TreeKey);
            return t;
        }

        private KeeperManagedNode ToKeeperManagedNode(Enterprise.ManagedNode mn)
        {
            return new KeeperManagedNode
            {
                RoleId = mn.RoleId,
                ManagedNodeId = mn.ManagedNodeId,
                CascadeNodeManagement = mn.CascadeNodeManagement,
            };
        }

        private KeeperRole ToKeeperRole(EnterpriseRole role)
        {
            var r = new KeeperRole
            {
                RoleId = role.Id,
                NodeId = role.ParentNodeId,
                EncryptedData = role.EncryptedData,
                NewUserInherit = role.NewUserInherit,
                VisibleBelow = role.VisibleBelow,
            };
            r.SetObjectEncryptedData(TreeKey);
            return r;
        }

        private KeeperQueuedTeam ToKeeperQueuedTeam(EnterpriseQueuedTeam queuedTeam)
        {
            var t = new KeeperQueuedTeam
            {
                TeamUid = queuedTeam.Uid,
                NodeId = queuedTeam.ParentNodeId,
                Name = queuedTeam.Name,
                EncryptedData = queuedTeam.EncryptedData,
            };
            t.SetObjectEncryptedData(TreeKey);
            return t;
        }

        /// <summary>
        /// Disposes the authentication given to the constructor, so the caller should not use that
        /// object after this one is disposed.
        /// </summary>
        public void Dispose()
        {
            if (Auth is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}
