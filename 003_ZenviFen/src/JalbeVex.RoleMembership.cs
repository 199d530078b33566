/*
 * Reconciles role membership and role existence between AD-sourced records and the enterprise
 * server by diffing sets and sending batched commands. SyncRoleMembership diffs the (role, user)
 * pairs AD expects against the pairs the server reports. It sends ordinary adds and removals at
 * once and hands admin-role additions back to the caller. AddAdminRoleMembership then sends those
 * admin additions with the tree key and role key encrypted to each user's public key.
 * SyncDeleteRoles deletes unlinked server roles that the local mapping table records, and
 * GetBridgeEndpoint and ResolveIpAddress supply the session and local address these calls rely on.
 */
using BrivaLin;
using BrivaLin.Data;
using ZenviFen.DataAccess;
using ZenviFen.KeeperApi;
using KeeperSecurity.Authentication;
using KeeperSecurity.Utils;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Timers;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace ZenviFen
{
    public partial class JalbeVex : ServiceBase, IKeeperServiceV1
    {
        private event EventHandler ThreadDone;
        private long keeper_id_base = 0;
        private int keeper_id_length = 0;
        private readonly object id_locker = new object();

        /// <summary>
        /// Volatile so every thread reading the reference sees the most recently assigned
        /// connection; SyncDeleteRoles reads the role mapping table through it.
        /// </summary>
        internal volatile SQLiteConnection DbConnection;

        private readonly EventLog _eventLog = new EventLog("Application");
        /// <summary>
        /// Volatile references, so a whole replacement settings object becomes visible to other
        /// threads at once; GetBridgeEndpoint returns null while _brgSettings.Bridge is null.
        /// </summary>
        private volatile BridgeSettings _brgSettings = new BridgeSettings();
        private volatile ServiceSettings _svcSettings = new ServiceSettings();
        private readonly Timer _pollingTimer = new Timer();
        private readonly Timer _upgradeCheckTimer = new Timer();
        private DateTime _nextUpdateCheck = DateTime.MinValue;
        private string _pollingMessage = "";

        /// <summary>
        /// Volatile so threads reading these flags see the latest written value without taking a
        /// lock.
        /// </summary>
        private volatile bool ADLOGGEDIN = false;
        private volatile bool ADOFFLINE = true;
        private volatile bool KEEPEROFFLINE = true;

        private IContainer components = null;

        public JalbeVex()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the set of (role, user) pairs AD says should exist and the set the server
        /// currently has, then sends role_user_add for expected minus current and role_user_remove
        /// for current minus expected. Additions to roles in adminRoles are not sent here: they are
        /// returned so the caller can send them with key material. The admin list is returned
        /// whatever the outcome of the batch call.
        /// </summary>
        internal async Task<IEnumerable<RoleMembership>> SyncRoleMembership(IEnumerable<KSRole> adRoles, IEnumerable<KSUser> adUsers,
            ISet<long> adminRoles,
            IEnumerable<string> failedRoles, IEnumerable<string> failedUsers,
            IEnumerable<KeeperUser> keeperUsers,
            IEnumerable<KeeperRole> keeperRoles, IEnumerable<KeeperRoleUser> membership, BridgeEndpoint bridgeEndpoint)
        {
            // Maps each AD role GUID to its server role id; roles with KSID of zero or less are
            // not linked to a server role and take no part, and a repeated GUID keeps the last
            // KSID.
            var roleLookup = new Dictionary<string, long>();
            foreach (var role in adRoles)
            {
                if (role.KSID > 0)
                {
                    roleLookup[role.ADGUID] = role.KSID;
                }
            }
            // skipRoles ends up holding server roles no AD role links to, plus linked roles whose
            // AD GUID is in failedRoles; pairs touching these roles are never changed. Example:
            // server roles {1,2,3}, linked {2,3}, a failed GUID mapping to 3 gives skipRoles
            // {1,3}.
            ISet<long> skipRoles = new HashSet<long>();
            var keeperRoleLookup = new Dictionary<long, KeeperRole>();
            if (keeperRoles != null)
            {
                var roleIds = new HashSet<long>(roleLookup.Values);
                foreach (var role in keeperRoles.Where(x => roleIds.Contains(x.RoleId)))
                {
                    // Add expects each RoleId once in keeperRoles; a repeated RoleId among linked
                    // roles throws ArgumentException.
                    keeperRoleLookup.Add(role.RoleId, role);
                }
                skipRoles.UnionWith(keeperRoles.Select(x => x.RoleId));
            }
            skipRoles.ExceptWith(roleLookup.Values);
            foreach(var fr in failedRoles)
            {
                if (roleLookup.TryGetValue(fr, out var roleId))
                {
                    skipRoles.Add(roleId);
                }
            }

            // Same GUID-to-id mapping as for roles: only users with a positive KSID are linked,
            // and a repeated GUID keeps the last KSID.
            var userLookup = new Dictionary<string, long>();
            foreach (var user in adUsers)
            {
                if (user.KSID > 0)
                {
                    userLookup[user.ADGUID] = user.KSID;
                }
            }
            // Holds only server users that some AD user links to; it filters current membership
            // and supplies usernames, status and lock state later.
            var keeperUserLookup = new Dictionary<long, KeeperUser>();
            if (keeperUsers != null)
            {
                var userIds = new HashSet<long>(userLookup.Values);
                foreach (var ku in keeperUsers.Where(x => userIds.Contains(x.EnterpriseUserId)))
                {
                    keeperUserLookup.Add(ku.EnterpriseUserId, ku);
                }

            }
            // Unlike roles, unlinked users are not added here, because current membership below
            // already drops every pair whose user is not in keeperUserLookup.
            ISet<long> skipUsers = new HashSet<long>();
            foreach (var fu in failedUsers)
            {
                if (userLookup.TryGetValue(fu, out var userId))
                {
                    skipUsers.Add(userId);
                }
            }

            // Expected pairs come from each linked user's MemberOfRole GUIDs; GUIDs of roles with
            // no server id are dropped.
            var expectedMembership = new List<RoleMembership>();
            foreach (var user in adUsers.Where(x => x.KSID > 0 && x.MemberOfRole != null))
            {
                foreach (var roleGuid in user.MemberOfRole)
                {
                    if (roleLookup.TryGetValue(roleGuid, out var roleId))
                    {
                        expectedMembership.Add(new RoleMembership(roleId, user.KSID));
                    }
                }
            }
            // Only pairs whose user and role are both linked count as current, so memberships on
            // unlinked users or roles are never seen and never removed.
            var currentMembership = new List<RoleMembership>();
            if (membership != null)
            {
                foreach (var roleUser in membership.Where(x => keeperUserLookup.ContainsKey(x.EnterpriseUserId) && keeperRoleLookup.ContainsKey(x.RoleId)))
                {
                    currentMembership.Add(new RoleMembership(roleUser.RoleId, roleUser.EnterpriseUserId));
                }
            }

            // A default RoleMembership serves as the comparer; the SortedSet orders, deduplicates
            // and matches pairs in ExceptWith through it, not by reference.
            var comparer = new RoleMembership();
            var pairsToAdd = new SortedSet<RoleMembership>(comparer);
            var commands = new List<IExecuteSubCommand>();
            var adminCommands = new List<IExecuteSubCommand>();

            pairsToAdd.Clear();
            // Pairs to add are expected minus current. Example: expected {(5,10),(5,11)} and
            // current {(5,11),(6,10)} give {(5,10)} here, and the removal pass below gives
            // {(6,10)}.
            pairsToAdd.UnionWith(expectedMembership);
            pairsToAdd.ExceptWith(currentMembership);
            var adminMembership = new List<RoleMembership>();
            foreach (var pair in pairsToAdd)
            {
                var roleId = pair.RoleId;
                var userId = pair.UserId;
                if (skipRoles.Contains(roleId) || skipUsers.Contains(userId)) continue;

                // Admin pairs are only collected here. Role and user must both be known on the
                // server, or the pair is dropped silently, and the user must be "active" with Lock
                // 0, or a warning is logged and the pair is dropped.
                if (adminRoles.Contains(roleId))
                {
                    if (!keeperRoleLookup.TryGetValue(roleId, out var role)) continue;
                    if (!keeperUserLookup.TryGetValue(userId, out var user)) continue;
                    if (user.Status == "active" && user.Lock == 0)
                    {
                        adminMembership.Add(pair);
                    }
                    else
                    {
                        WriteLog($"\"{user.Username}\" cannot be added to Privileged Role \"{role.DisplayName}\". User is not active.", String.Empty, EventLogEntryType.Warning, true);
                    }
                }
                else
                {
                    commands.Add(new RoleMembershipCommand()
                    {
                        Command = "role_user_add",
                        RoleId = roleId,
                        EnterpriseUserId = userId
                    });
                }
            }
            pairsToAdd.Clear();
            // Pairs to remove are current minus expected; admin roles are removed like any other
            // role, with no status check.
            pairsToAdd.UnionWith(currentMembership);
            pairsToAdd.ExceptWith(expectedMembership);
            foreach (var pair in pairsToAdd)
            {
                var roleId = pair.RoleId;
                var userId = pair.UserId;
                if (skipRoles.Contains(roleId) || skipUsers.Contains(userId)) continue;

                commands.Add(new RoleMembershipCommand()
                {
                    Command = "role_user_remove",
                    RoleId = roleId,
                    EnterpriseUserId = userId
                });
            }

            // Counts the queued commands by name only to write summary log lines before the batch
            // is sent.
            if (commands.Count > 0)
            {
                int membershipsToAdd = 0;
                int membershipsToRemove = 0;
                {
                    int otherRequests = 0;
                    foreach (var rq in commands)
                    {
                        switch (rq.Command)
                        {
                            case "role_user_remove":
                                membershipsToRemove++;
                                break;
                            case "role_user_add":
                                membershipsToAdd++;
                                break;
                            default:
                                otherRequests++;
                                break;
                        }
                    }

                    if (membershipsToAdd > 0) WriteLog($"{membershipsToAdd} Role Membership(s) to Add.", String.Empty, EventLogEntryType.Information, true);
                    if (membershipsToRemove > 0) WriteLog($"{membershipsToRemove} Role Membership(s) to Remove.", String.Empty, EventLogEntryType.Information, true);
                    if (otherRequests > 0) WriteLog($"{otherRequests} Other Role Membership Request(s) .", String.Empty, EventLogEntryType.Information, true);
                }
                // Sends the whole batch in one call with the bridge session; a false IsSuccess
                // means the batch as a whole failed, and then no per-command results are read.
                var execRs = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
                if (execRs.IsSuccess)
                {
                    int addMembershipErrors = 0;
                    int removeMembershipErrors = 0;
                    int otherRequests = 0;
                    // Results are matched to commands by position, so Results[i] belongs to
                    // commands[i]. Detailed lines stop after ten counted failures while counting
                    // goes on: with 15 failures the first ten are detailed, provided their role
                    // and user names resolve, and all 15 reach the summary.
                    for (var i = 0; i < execRs.Results.Count; i++)
                    {
                        var rs = execRs.Results[i];
                        if (!rs.IsSuccess)
                        {
                            var rq = commands[i];
                            if (rq is RoleMembershipCommand rm)
                            {
                                if (addMembershipErrors + removeMembershipErrors + otherRequests < 10)
                                {
                                    if (keeperRoleLookup.TryGetValue(rm.RoleId, out var role))
                                    {
                                        if (keeperUserLookup.TryGetValue(rm.EnterpriseUserId, out var user))
                                        {
                                            WriteLog($"User \"{user.Username}\" in Role \"{role.DisplayName}\". Command \"{rm.Command}\" Error ({rs.resultCode}): {rs.message}", String.Empty, EventLogEntryType.Information, true);
                                        }
                                    }
                                }
                                switch (rm.Command)
                                {
                                    case "role_user_remove":
                                        removeMembershipErrors++;
                                        break;
                                    case "role_user_add":
                                        addMembershipErrors++;
                                        break;
                                    default:
                                        otherRequests++;
                                        break;
                                }
                            }
                        }
                    }
                    // Failure summaries are logged as errors, while the detailed per-pair lines
                    // above use the information level.
                    if (addMembershipErrors > 0) WriteLog($"{addMembershipErrors} Role Membership(s) Failed to Add.", String.Empty, EventLogEntryType.Error);
                    if (removeMembershipErrors > 0) WriteLog($"{removeMembershipErrors} Role Membership(s) Failed to Remove.", String.Empty, EventLogEntryType.Error);
                    if (otherRequests > 0) WriteLog($"{otherRequests} Other Role Membership Request(s) Failed.", String.Empty, EventLogEntryType.Information);
                }
                else
                {
                    WriteLog($"Role Membership Sync Failed ({execRs.resultCode}): {execRs.message}", string.Empty, EventLogEntryType.Error);
                }
            }

            return adminMembership;
        }
        /// <summary>
        /// Sends role_user_add for the admin-role pairs from SyncRoleMembership, each carrying the
        /// tree key and, when it can be decrypted, the role key, both encrypted to the target
        /// user's public key. auth must also implement IKeyLoader or the casts throw
        /// InvalidCastException. Pairs whose user is not in keeperUsers or whose public keys did
        /// not load are dropped without a message.
        /// </summary>
        internal async Task AddAdminRoleMembership(IEnumerable<RoleMembership> adminMembership,
            IEnumerable<KeeperUser> keeperUsers,
            IEnumerable<KeeperRoleKey> keeperRoleKeys, IEnumerable<KeeperRoleKey2> keeperRoleKeys2,
            byte[] treeKey,
            IAuthentication auth)
        {
            // Built from every server user, not only linked ones; Add throws ArgumentException on
            // a repeated EnterpriseUserId.
            var userLookup = new Dictionary<long, KeeperUser>();
            if (keeperUsers != null)
            {
                foreach (var user in keeperUsers)
                {
                    userLookup.Add(user.EnterpriseUserId, user);
                }
            }
            // Collects the usernames of users to be added, skipping unknown users, so their public
            // keys are fetched in one call before any command is built.
            var emails = new HashSet<string>(adminMembership.Select(x => {
                if (userLookup.TryGetValue(x.UserId, out var ad)) {
                    return userLookup[x.UserId].Username;
                }
                return null;
             }).Where(x => !String.IsNullOrEmpty(x)));
            await ((IKeyLoader)auth).LoadUsersKeys(emails);

            // Decrypt role keys
            var roleKeys = new Dictionary<long, byte[]>();
            // Only role keys for roles that actually receive an admin are decrypted.
            var ids = new HashSet<long>(adminMembership.Select(x => x.RoleId));
            if (keeperRoleKeys != null)
            {
                foreach (var krk in keeperRoleKeys)
                {
                    if (ids.Contains(krk.RoleId))
                    {
                        try
                        {
                            byte[] key = null;
                            // KeyType picks which session secret opens the role key. ToLower makes
                            // the match case-insensitive; an unrecognised type leaves key null and
                            // the role gets no entry.
                            switch (krk.KeyType.ToLower())
                            {
                                case "encrypted_by_public_key":
                                    key = CryptoUtils.DecryptRsa(CryptoUtils.Base64UrlDecode(krk.EncryptedKey), auth.AuthContext.PrivateRsaKey);
                                    break;
                                case "encrypted_by_data_key":
                                    key = CryptoUtils.DecryptAesV1(CryptoUtils.Base64UrlDecode(krk.EncryptedKey), auth.AuthContext.DataKey);
                                    break;
                                case "encrypted_by_data_key_gcm":
                                    key = CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(krk.EncryptedKey), auth.AuthContext.DataKey);
                                    break;
                                case "encrypted_by_public_key_ecc":
                                    key = CryptoUtils.DecryptEc(CryptoUtils.Base64UrlDecode(krk.EncryptedKey), auth.AuthContext.PrivateEcKey);
                                    break;
                            }
                            if (key != null)
                            {
                                roleKeys.Add(krk.RoleId, key);
                            }
                        }
                        catch (Exception e)
                        {
                            WriteLog($"Decrypt Role Key Exception: {e.Message}", string.Empty, EventLogEntryType.Warning);
                        }
                    }
                }
            }
            if (keeperRoleKeys2 != null)
            {
                foreach (var krk2 in keeperRoleKeys2)
                {
                    // Second source for role keys, opened with the tree key by DecryptAesV2; a
                    // role already resolved from keeperRoleKeys keeps that first key.
                    if (ids.Contains(krk2.RoleId) && !roleKeys.ContainsKey(krk2.RoleId))
                    {
                        try
                        {
                            var key = CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(krk2.RoleKey), treeKey);
                            if (key != null)
                            {
                                roleKeys.Add(krk2.RoleId, key);
                            }
                        }
                        catch(Exception e)
                        {
                            WriteLog($"Decrypt Role Key 2 Exception: {e.Message}", String.Empty, EventLogEntryType.Warning);
                        }
                    }
                }
            }

            var commands = new List<IExecuteSubCommand>();
            foreach (var pair in adminMembership)
            {
                var roleId = pair.RoleId;
                var userId = pair.UserId;

                if (userLookup.TryGetValue(userId, out var user))
                {
                    if (((IKeyLoader)auth).TryGetUserKeys(user.Username, out var keys))
                    {
                        var rq = new RoleMembershipCommand()
                        {
                            Command = "role_user_add",
                            RoleId = roleId,
                            EnterpriseUserId = userId
                        };

                        byte[] roleKey = null;
                        // roleKey stays null when neither source produced a key for this role.
                        roleKeys.TryGetValue(roleId, out roleKey);

                        // ForbidKeyType2 selects ECC over RSA. If the user lacks the chosen public
                        // key, the command is still sent, but without TreeKey or RoleAdminKey.
                        if (auth.AuthContext.ForbidKeyType2)
                        {
                            if (keys.EcPublicKey != null)
                            {
                                var ecPublicKey = CryptoUtils.LoadEcPublicKey(keys.EcPublicKey);
                                rq.TreeKey = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptEc(treeKey, ecPublicKey));
                                rq.TreeKeyType = "encrypted_by_public_key_ecc";
                                if (roleKey != null)
                                {
                                    rq.RoleAdminKey = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptEc(roleKey, ecPublicKey));
                                    rq.RoleAdminKeyType = "encrypted_by_public_key_ecc";
                                }
                            }
                        }
                        else
                        {
                            if (keys.RsaPublicKey != null)
                            {
                                var rsaPublicKey = CryptoUtils.LoadRsaPublicKey(keys.RsaPublicKey);
                                rq.TreeKey = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptRsa(treeKey, rsaPublicKey));
                                rq.TreeKeyType = "encrypted_by_public_key";
                                if (roleKey != null)
                                {
                                    rq.RoleAdminKey = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptRsa(roleKey, rsaPublicKey));
                                    rq.RoleAdminKeyType = "encrypted_by_public_key";
                                }
                            }
                        }

                        // Added whatever branch ran above, so every user with loaded keys gets one
                        // command per admin pair.
                        commands.Add(rq);
                    }
                }
            }

            if (commands.Count > 0)
            {
                WriteLog($"{commands.Count} Admin Role Membership(s) to Add.", string.Empty, EventLogEntryType.Information, true);
                // Uses the auth passed in, the same session whose private keys opened the role
                // keys.
                var rs = await EncCommands.ExecuteCommand(commands, auth, ReportExecuteProgress);
                if (rs.IsSuccess)
                {
                    for (int i = 0; i < rs.Results.Count; i++)
                    {
                        if (!rs.Results[i].IsSuccess)
                        {
                            var tc = commands[i];
                            if (tc is RoleMembershipCommand rm)
                            {
                                // The indexer cannot miss here: every command was built only for a
                                // user found in userLookup.
                                WriteLog($"Failed to Add {userLookup[rm.EnterpriseUserId].Username} to Admin Role {rs.Results[i].resultCode}: {rs.Results[i].message}.", string.Empty, EventLogEntryType.Error);
                            }
                        }
                    }
                }
                else
                {
                    WriteLog($"Role Membership Sync Failed ({rs.resultCode}): {rs.message}", string.Empty, EventLogEntryType.Error);
                }
            }
        }
        /// <summary>
        /// Deletes server roles that no AD role links to, but only those whose id is in the local
        /// role mapping table; unmatched roles absent from that table are logged and left alone.
        /// Returns an empty sequence when there is nothing to delete, and otherwise the candidate
        /// ids minus those whose own delete result failed.
        /// </summary>
        internal async Task<IEnumerable<long>> SyncDeleteRoles(IEnumerable<KSRole> ad, IEnumerable<KeeperRole> keeper, BridgeEndpoint bridgeEndpoint)
        {
            var keeperRoles = new Dictionary<long, KeeperRole>();
            if (keeper != null)
            {
                foreach (var kr in keeper)
                {
                    // Indexer assignment, so a repeated RoleId keeps the last role instead of
                    // throwing.
                    keeperRoles[kr.RoleId] = kr;
                }
            }
            var unmatchedRoleUids = new HashSet<long>(keeperRoles.Keys);
            // Example: server roles {1,2,3,4}, AD linked to {1}, mapping table {2,3} gives
            // unmatched {2,3,4}; role 4 is logged as ignored and {2,3} are deleted.
            unmatchedRoleUids.ExceptWith(ad.Where(x => x.KSID > 0).Select(x => x.KSID));

            // Reads the mapping table through the shared DbConnection.
            var mappedRoleIds = new HashSet<long>(StorageManager.GetRoleMapping(DbConnection).Select(x => x.EnterpriseId));

            var keeperCreatedRoleUids = new HashSet<long>(unmatchedRoleUids.Where(x => !mappedRoleIds.Contains(x)));
            if (keeperCreatedRoleUids.Count > 0)
            {
                foreach (var uid in keeperCreatedRoleUids)
                {
                    if (keeperRoles.TryGetValue(uid, out var role))
                    {
                        WriteLog($"Role \"{role.DisplayName}\" is ignored by the Enterprise Bridge since it might be created in the Keeper Console.", string.Empty, EventLogEntryType.Information, true);
                    }
                }
            }
            var bridgeCreatedRoleIds = new HashSet<long>(unmatchedRoleUids.Where(x => mappedRoleIds.Contains(x)));
            if (bridgeCreatedRoleIds.Count == 0)
            {
                return Enumerable.Empty<long>();
            }

            var commands = new List<IExecuteSubCommand>();
            foreach (var roleId in bridgeCreatedRoleIds)
            {
                commands.Add(new RoleDeleteCommand()
                {
                    Command = "role_delete",
                    RoleId = roleId
                });
            }

            if (commands.Count > 0)
            {
                WriteLog($"{commands.Count} Role(s) to Delete.", string.Empty, EventLogEntryType.Information, true);

                var rs = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
                if (!rs.IsSuccess)
                {
                    WriteLog($"Role Delete Failed ({rs.resultCode}): {rs.message}", "ad_query_failure", EventLogEntryType.Error);
                }
                else
                {
                    var rsLength = rs.Results.Count;
                    for(var i=0; i < rsLength; i++)
                    {
                        var rsi = rs.Results[i];
                        if (rsi.IsSuccess)
                        {
                            continue;
                        }

                        var eu = commands[i];
                        if (eu is RoleDeleteCommand rd)
                        {
                            // Failed deletes leave the returned set, so the caller gets only the
                            // roles reported as deleted.
                            bridgeCreatedRoleIds.Remove(rd.RoleId);
                            if (keeperRoles.TryGetValue(rd.RoleId, out var role))
                            {
                                WriteLog($"Keeper Role \"{role.DisplayName}\" Delete Error ({rsi.resultCode}): {rsi.message}.", string.Empty, EventLogEntryType.Warning);
                            }
                        }
                    }
                }
            }

            return bridgeCreatedRoleIds;
        }
        /// <summary>
        /// Stays null until ResolveIpAddress succeeds.
        /// </summary>
        public string ServiceIpAddress { get; private set; }
        /// <summary>
        /// Finds the local IPv4 address used to reach a remote host: connecting a UDP socket sends
        /// no packet, but it makes the OS choose a route and bind a local endpoint, whose address
        /// is read back. Any failure, such as name resolution or no route, is swallowed and leaves
        /// ServiceIpAddress unchanged.
        /// </summary>
        private void ResolveIpAddress()
        {
            try
            {
                using (var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.IP))
                {
                    socket.Connect("vendor-gateway.example", 32766);
                    if (socket.LocalEndPoint is System.Net.IPEndPoint endpoint)
                    {
                        ServiceIpAddress = endpoint.Address.ToString();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns null when no bridge is configured or when creating the session throws, in which
        /// case the message is logged; callers get no exception.
        /// </summary>
        private async Task<BridgeEndpoint> GetBridgeEndpoint()
        {
            if (_brgSettings.Bridge != null)
            {
                try 
                {
                    var auth = await GetKeeperEndpoint();
                    return new ZenviFen.KeeperApi.BridgeEndpoint(auth, _brgSettings);
                }
                catch(Exception e)
                {
                    WriteLog($"Error connecting to server: {e.Message}", "local_failure", EventLogEntryType.Error);
                }
            }
            return null;
        }
    }
}
