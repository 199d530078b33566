/*
 * Brings directory users and team membership requests into the Keeper enterprise through batched
 * commands. ApproveTeamsUsers gathers a key for each queued team, from the team's own encrypted
 * key or the server. It loads the public keys of the queued users and sends team-add commands with
 * the team key encrypted to each user. SyncUsers drops directory users without a valid email and
 * resolves each user's node. It calls MatchUsers to fill KSID on unlinked users, then sends one
 * alias request and one command batch to invite, update, lock, unlock or delete users. MatchUsers
 * must run before the commands are built, because KSID decides which branch each user takes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using Google.Protobuf;

using Org.BouncyCastle.Crypto.Parameters;

using BrivaLin;
using BrivaLin.Data;

using ZenviFen.KeeperApi;

using KeeperSecurity;
using KeeperSecurity.Authentication;
using KeeperSecurity.Configuration;
using KeeperSecurity.Utils;
using KeeperDirectoryServices.DataAccess;

namespace ZenviFen
{
    public partial class JalbeVex: IKeeperServiceV1
    {
        /// <summary>
        /// Does nothing if any of the three input lists is null. Teams whose key cannot be
        /// obtained, and users whose public key cannot be loaded, are left out and logged instead
        /// of failing the batch.
        /// </summary>
        internal async Task ApproveTeamsUsers(IEnumerable<KeeperUser> users, IEnumerable<KeeperTeam> teams, IEnumerable<KeeperQueuedTeamUser> queuedTeamUser, BridgeEndpoint bridgeEndpoint)
        {
            if (!(queuedTeamUser != null && users != null && teams != null))
            {
                return;
            }

            var userLookup = new Dictionary<long, KeeperUser>();
            foreach (var user in users)
            {
                userLookup[user.EnterpriseUserId] = user;
            }
            var teamLookup = new Dictionary<string, KeeperTeam>();
            foreach (var team in teams)
            {
                // Dictionary.Add throws on a duplicate TeamUid, unlike the user map above, which
                // keeps the last entry.
                teamLookup.Add(team.TeamUid, team);
            }

            var teamKeys = new Dictionary<string, UserKeys>();
            var uids = new HashSet<string>();
            foreach (var qtu in queuedTeamUser)
            {
                // A team listed more than once is only resolved once.
                if (teamKeys.ContainsKey(qtu.TeamUid))
                    continue;
                // A team is skipped when none of its queued user ids is a known Keeper user.
                if (!qtu.Users.Any(x => userLookup.ContainsKey(x)))
                {
                    // no new users to add to team
                    continue;
                }
                if (teamLookup.TryGetValue(qtu.TeamUid, out var team))
                {
                    if (!string.IsNullOrEmpty(team.EncryptedTeamKey))
                    {
                        try
                        {
                            // The team key is decrypted with the tree key. Any decryption error is
                            // swallowed, so the team falls through to the server lookup through
                            // uids.
                            var aesKey = CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(team.EncryptedTeamKey), bridgeEndpoint.TreeKey, 12);
                            var keys = new UserKeys(aesKey, null, null);
                            teamKeys.Add(qtu.TeamUid, keys);
                            continue;
                        }
                        catch { }
                    }
                }
                uids.Add(qtu.TeamUid);
            }

            // LoadTeamKeys returns the UIDs it could not load; these are only logged, and such
            // teams are dropped because TryGetTeamKeys below finds no usable key.
            var missingTeamKeys = await bridgeEndpoint.Auth.LoadTeamKeys(uids);
            foreach (var teamUid in missingTeamKeys)
            {
                if (teamLookup.TryGetValue(teamUid, out var team))
                {
                    WriteLog($"Team {team.Name}: Team key is not available.", "", System.Diagnostics.EventLogEntryType.Warning);
                }
                else
                {
                    WriteLog($"Team UID {teamUid} is not available.", "", System.Diagnostics.EventLogEntryType.Warning);
                }   
            }
            foreach (var teamUid in uids)
            {
                if (bridgeEndpoint.Auth.TryGetTeamKeys(teamUid, out var keys))
                {
                    // A key set with no AES key is not kept, so that team's queued users are never
                    // sent.
                    if (keys.AesKey != null)
                    {
                       teamKeys[teamUid] = keys;
                    }
                }
            }

            var ids = new HashSet<long>();
            // Collects every queued user of each team that now has a key; the users' public keys
            // are loaded from this set.
            foreach (var qtu in queuedTeamUser)
            {
                if (teamKeys.ContainsKey(qtu.TeamUid))
                {
                    ids.UnionWith(qtu.Users);
                }
            }
            var skippedUsers = new HashSet<long>();
            foreach (var userId in ids)
            {
                if (!userLookup.TryGetValue(userId, out var user))
                {
                    continue;
                }
                // Only active, unlocked users keep their ids. Example: an active user with Lock 1
                // is logged as locked, and an invited user as not active; both are removed before
                // keys load.
                if (user.Status == "active")
                {
                    if (user.Lock == 0)
                    {
                        continue;
                    }
                    WriteLog($"User {user.Username} is skipped from adding to team since it is locked.", "", System.Diagnostics.EventLogEntryType.Warning, true);
                }
                else
                {
                    WriteLog($"User {user.Username} is skipped from adding to team since it is not active.", "", System.Diagnostics.EventLogEntryType.Warning, true);
                }   
                skippedUsers.Add(userId);
            }
            ids.ExceptWith(skippedUsers);

            // Ids missing from userLookup or with empty usernames produce no name, so no key is
            // requested for them.
            var usernames = ids.Select(x => userLookup.TryGetValue(x, out var eu) ? eu.Username : null).Where(x => !string.IsNullOrEmpty(x)).ToArray();
            // LoadUsersKeys returns the usernames with no retrievable public key; those users get
            // no command, because TryGetUserKeys fails for them below.
            var missingKeys = await bridgeEndpoint.Auth.LoadUsersKeys(usernames);
            foreach (var userName in missingKeys)
            {
                WriteLog($"User {userName}: Cannot get user's public key", "", System.Diagnostics.EventLogEntryType.Warning);
            }

            var commands = new List<IExecuteSubCommand>();

            // Builds one team_enterprise_user_add per queued user that has both a team key and
            // loaded public keys.
            foreach(var qtu in queuedTeamUser)
            {
                if (!teamKeys.TryGetValue(qtu.TeamUid, out var teamKey))
                    continue;
                if (teamKey.AesKey == null)
                    continue;

                foreach (var userId in qtu.Users)
                {
                    if (!userLookup.TryGetValue(userId, out var user))
                        continue;
                    if (!bridgeEndpoint.Auth.TryGetUserKeys(user.Username, out var pk))
                        continue;

                    try
                    {
                        var tuaRq = new TeamMembershipCommand
                        {
                            Command = "team_enterprise_user_add",
                            TeamUid = qtu.TeamUid,
                            EnterpriseUserId = userId,
                            UserType = 0
                        };

                        // ForbidKeyType2 decides the encryption: the team key is sealed with the
                        // user's EC public key and marked encrypted_by_public_key_ecc. Otherwise
                        // it uses the RSA key and encrypted_by_public_key.
                        if (bridgeEndpoint.Auth.AuthContext.ForbidKeyType2)
                        {
                            if (pk.EcPublicKey !=  null)
                            {
                                var ecPublicKey = CryptoUtils.LoadEcPublicKey(pk.EcPublicKey);
                                byte[] encTeamKey = CryptoUtils.EncryptEc(teamKey.AesKey, ecPublicKey);
                                tuaRq.TeamKey = CryptoUtils.Base64UrlEncode(encTeamKey);
                                tuaRq.TeamKeyType = "encrypted_by_public_key_ecc";
                            }
                        }
                        else
                        {
                            if (pk.RsaPublicKey != null)
                            {
                                var rsaPublicKey = CryptoUtils.LoadRsaPublicKey(pk.RsaPublicKey);
                                byte[] encTeamKey = CryptoUtils.EncryptRsa(teamKey.AesKey, rsaPublicKey);
                                tuaRq.TeamKey = CryptoUtils.Base64UrlEncode(encTeamKey);
                                tuaRq.TeamKeyType = "encrypted_by_public_key";
                            }
                        }
                        commands.Add(tuaRq);
                    }
                    catch(Exception e)
                    {
                        // An encryption error only skips this one user; the rest of the batch is
                        // still built.
                        WriteLog($"User \"{user.Username}\" Public Key Encrypt Error: {e.Message}.", "", System.Diagnostics.EventLogEntryType.Warning);
                    }
                }
            }
            // No commands means no request and no log entry.
            if (commands.Count == 0)
                return;
            WriteLog($"{commands.Count} Team User(s) to Approve.", "", System.Diagnostics.EventLogEntryType.Information, true);
            var rs = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
            if (!rs.IsSuccess)
            {
                WriteLog($"Team Approve Batch Failed ({rs.resultCode}): {rs.message}", "ad_query_failure", System.Diagnostics.EventLogEntryType.Error);
            }
            else
            {
                // Results are matched to commands by index. Each failure is reported with the team
                // name and username where known, or the raw UID and id.
                for(int i = 0; i < rs.Results.Count; ++i)
                {
                    if (!rs.Results[i].IsSuccess)
                    {
                        var cmd = commands[i];
                        if (cmd is TeamMembershipCommand amo)
                        {
                            var teamName = teamLookup.TryGetValue(amo.TeamUid, out var kt) ? kt.Name : amo.TeamUid;
                            var userName = userLookup.TryGetValue(amo.EnterpriseUserId, out var ku) ? ku.Username : amo.EnterpriseUserId.ToString();
                            WriteLog($"Keeper Team \"{teamName}\" Add User {userName} Error ({rs.Results[i].resultCode}): {rs.Results[i].message}.", "", System.Diagnostics.EventLogEntryType.Warning);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets KSID on directory users that are not yet linked (KSID 0 or below) to the id of a
        /// matching Keeper user. Each Keeper user is matched at most once.
        /// </summary>
        private void MatchUsers(IDictionary<string, KSUser> adUsers, IDictionary<long, KeeperUser> keeperUsers)
        {
            // Matching needs users on both sides, so an empty map on either side returns at once.
            if (adUsers.Count == 0 || keeperUsers.Count == 0)
                return;
            var matchedUsers = new HashSet<long>();
            var matchLookup = new Dictionary<string, Queue<long>>(StringComparer.InvariantCultureIgnoreCase);
            // Pass 0 keys both sides by ADGUID. Pass 1 keys Keeper users by username and each
            // alias, and directory users by email. Keys compare ignoring case.
            foreach (var runNo in Enumerable.Range(0, 2))
            {
                matchLookup.Clear();
                // Keeper users matched in pass 0 are left out of the pass 1 lookup, so they cannot
                // be claimed twice.
                foreach (var ku in keeperUsers.Values.Where(x => !matchedUsers.Contains(x.EnterpriseUserId)))
                {
                    var lu = runNo == 0 ? ku.ADGUID : ku.Username;
                    if (string.IsNullOrEmpty(lu))
                    {
                        continue;
                    }
                    if (!matchLookup.TryGetValue(lu, out var q))
                    {
                        q = new Queue<long>();
                        matchLookup.Add(lu, q);
                    }
                    // A queue per key holds every Keeper user that shares that key, in enumeration
                    // order.
                    q.Enqueue(ku.EnterpriseUserId);
                    if (runNo == 1 && ku.Aliases != null)
                    {
                        foreach (var alias in ku.Aliases)
                        {
                            if (!matchLookup.TryGetValue(alias, out q))
                            {
                                q = new Queue<long>();
                                matchLookup.Add(alias, q);
                            }
                            q.Enqueue(ku.EnterpriseUserId);
                        }
                    }
                }
                foreach (var ktu in adUsers.Values)
                {
                    var lu = runNo == 0 ? ktu.ADGUID : ktu.Email;
                    if (string.IsNullOrEmpty(lu))
                    {
                        continue;
                    }
                    // Already-linked directory users, including those matched in pass 0, are never
                    // rematched.
                    if (ktu.KSID > 0)
                    {
                        continue;
                    }
                    if (matchLookup.TryGetValue(lu, out var q))
                    {
                        while (q.Count > 0)
                        {
                            var id = q.Dequeue();
                            if (!matchedUsers.Contains(id) && keeperUsers.TryGetValue(id, out var ku))
                            {
                                ktu.KSID = ku.EnterpriseUserId;
                                matchedUsers.Add(ku.EnterpriseUserId);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the ADGUIDs of directory users that could not be synced: those without a valid
        /// email, those whose KSID names no Keeper user, and those whose add failed for a reason
        /// other than Email_already_taken.
        /// </summary>
        internal async Task<IEnumerable<string>> SyncUsers(IEnumerable<KSUser> ad, IDictionary<string, long> nodeLookup, BridgeEndpoint bridgeEndpoint)
        {
            var failedUserGuids = new List<string>();
            var emailVerifier = new System.ComponentModel.DataAnnotations.EmailAddressAttribute();

            var adUsers = new Dictionary<string, KSUser>();
            foreach (var adUser in ad)
            {
                // Only the first ten missing or invalid emails are logged one by one; the rest are
                // summed up after the loop.
                if (string.IsNullOrEmpty(adUser.Email))
                {
                    failedUserGuids.Add(adUser.ADGUID);
                    if (failedUserGuids.Count <= 10)
                    {
                        WriteLog($"User \"{adUser.DNPath}\" does not have Email address.", "", System.Diagnostics.EventLogEntryType.Warning, false);
                    }
                    continue;
                }
                else if (!emailVerifier.IsValid(adUser.Email))
                {
                    failedUserGuids.Add(adUser.ADGUID);
                    if (failedUserGuids.Count <= 10)
                    {
                        WriteLog($"User \"{adUser.DNPath}\" has invalid Email address: {adUser.Email}", "", System.Diagnostics.EventLogEntryType.Warning, false);
                    }
                    continue;
                }
                else
                {
                    // Users are keyed by ADGUID, so a repeated GUID keeps the last user.
                    adUsers[adUser.ADGUID] = adUser;

                    // A parent container with no known node places the user on the bridge's root
                    // node.
                    if (nodeLookup.TryGetValue(adUser.ParentGUID, out var nodeId))
                    {
                        adUser.ParentKSID = nodeId;
                    }
                    else
                    {
                        WriteLog($"Cannot resolve node for user {adUser.DisplayName}. Adding user to the root node", "", System.Diagnostics.EventLogEntryType.Information, true);
                        adUser.ParentKSID = bridgeEndpoint.NodeId;
                    }
                }
            }
            // The remaining count covers both missing and invalid emails.
            if (failedUserGuids.Count > 10)
            {
                WriteLog($"{failedUserGuids.Count - 10} more user(s) do not have Email address.", "", System.Diagnostics.EventLogEntryType.Warning, false);
            }

            var norraRaUsers = new Dictionary<long, KeeperUser>();
            foreach (var user in bridgeEndpoint.AllKeeperUsers)
            {
                norraRaUsers[user.EnterpriseUserId] = user;
            }
            // Must run before the loop below, because it links existing Keeper users through KSID;
            // users still below zero are treated as new.
            MatchUsers(adUsers, norraRaUsers);

            var commands = new List<IExecuteSubCommand>();
            int disabledUsers = 0;
            int unlockedUsers = 0;
            int addedUsers = 0;
            int updatedUsers = 0;
            int deletedPendingUsers = 0;
            var addAliases = new List<Authentication.EnterpriseUserAddAliasRequest>();
            foreach (var user in adUsers.Values)
            {
                // A negative KSID means no Keeper user matched. Disabled users are skipped instead
                // of invited.
                if (user.KSID < 0)
                {
                    if (!user.IsDisabled)
                    {
                        // A new enterprise id is taken for the invite. A result of 0 skips the
                        // user without adding it to the failed list.
                        user.KSID = await GetEnterpriseId(bridgeEndpoint);
                        if (user.KSID == 0) continue;
                        // Encrypted data is built with the tree key before the add command is
                        // created; an empty result is sent as null.
                        user.GetObjectEncryptedData(bridgeEndpoint.TreeKey);
                        var rq = new EnterpriseUserAddUpdateCommand {
                            Command = "enterprise_user_add",
                            EnterpriseUserId =  user.KSID, 
                            NodeId =  user.ParentKSID, 
                            EncryptedData = string.IsNullOrEmpty(user.EncryptedData) ? null : user.EncryptedData, 
                            KeyType = "encrypted_by_data_key", 
                            EnterpriseUserUsername = user.Email
                        };
                        commands.Add(rq);
                        addedUsers++;
                    }
                    else
                    {
                        WriteLog($"AD User \"{user.DNPath}\" is disabled. Skipping", "", System.Diagnostics.EventLogEntryType.Information, true);
                        continue;
                    }
                }
                else if (norraRaUsers.TryGetValue(user.KSID, out var ku))
                {
                    if (!user.IsDisabled)
                    {
                        // A changed email on an active user becomes a primary alias request,
                        // unless the email is already one of the user's aliases. The username in
                        // the update command stays the Keeper one.
                        if (string.Compare(user.Email, ku.Username, StringComparison.OrdinalIgnoreCase) != 0 && ku.Status == "active")
                        {
                            var aliases = bridgeEndpoint.GetUserAliases(user.KSID);
                            var hasAlias = aliases?.Any(x => string.Equals(x, user.Email, StringComparison.InvariantCultureIgnoreCase)) ?? false;
                            try
                            {
                                if (!hasAlias)
                                {
                                    WriteLog($"AD User \"{user.DNPath}\": Email changed from \"{ku.Username}\" to \"{user.Email}\".", "", System.Diagnostics.EventLogEntryType.Information);
                                    addAliases.Add(new Authentication.EnterpriseUserAddAliasRequest { EnterpriseUserId = user.KSID, Alias = user.Email, Primary = true });
                                }
                            }
                            catch (Exception e)
                            {
                                WriteLog($"Failed to change user email from \"{ku.Username}\" to \"{user.Email}\": {e.Message}", "", System.Diagnostics.EventLogEntryType.Warning);
                            }
                        }
                        // An update is sent when the display name, ADGUID or node differs. The
                        // Keeper user's current encrypted data is loaded first and then passed to
                        // GetObjectEncryptedData.
                        if (string.Compare(user.DisplayName, ku.DisplayName, StringComparison.OrdinalIgnoreCase) != 0 || string.Compare(user.ADGUID, ku.ADGUID, StringComparison.OrdinalIgnoreCase) != 0 || user.ParentKSID != ku.NodeId)
                        {
                            // user data was updated
                            user.EncryptedData = ku.EncryptedData;
                            user.GetObjectEncryptedData(bridgeEndpoint.TreeKey);
                            var rq = new EnterpriseUserAddUpdateCommand
                            {
                                Command = "enterprise_user_update",
                                EnterpriseUserId = user.KSID,
                                NodeId = user.ParentKSID,
                                EncryptedData = user.EncryptedData,
                                KeyType = "encrypted_by_data_key",
                                EnterpriseUserUsername = ku.Username
                            };
                            commands.Add(rq);
                            updatedUsers++;
                        }
                    }

                    // Acts only when the directory's disabled flag and Keeper's lock state
                    // disagree. Active users are set to disabled or unlocked. Non-active users
                    // that are disabled are deleted as pending. Non-active, enabled, locked users
                    // are left alone.
                    if (user.IsDisabled != (ku.Lock != 0))
                    {
                        if (ku.Status == "active")
                        {
                            // lock or unlock user
                            var rq = new EnterpriseUserLockCommand
                            {
                                Command = "enterprise_user_lock",
                                EnterpriseUserId = ku.EnterpriseUserId,
                                Lock = user.IsDisabled ? "disabled" : "unlocked"
                            };
                            commands.Add(rq);
                            if (user.IsDisabled)
                            {
                                disabledUsers++;
                            }
                            else
                            {
                                unlockedUsers++;
                            }
                        }
                        else if (user.IsDisabled)
                        {
                            // remove pending user
                            var rq = new EnterpriseUserLockCommand
                            {
                                Command = "enterprise_user_lock",
                                EnterpriseUserId = ku.EnterpriseUserId,
                                Lock = "disabled",
                                DeleteIfPending = true
                            };
                            commands.Add(rq);
                            deletedPendingUsers++;
                        }
                    }
                }
                else
                {
                    // A positive KSID that names no Keeper user is reported as failed.
                    failedUserGuids.Add(user.ADGUID);
                }
            }

            // All alias changes go in one REST request before the command batch. An API error is
            // logged and does not stop the command batch.
            if(addAliases.Count > 0)
            {
                // Add User Aliases
                WriteLog($"{addAliases.Count} User(s) to Add aliases.", "", System.Diagnostics.EventLogEntryType.Information, true);
                var rq = new Authentication.EnterpriseUserAddAliasRequestV2();
                rq.EnterpriseUserAddAliasRequest.AddRange(addAliases);
                try
                {
                    var rs = await bridgeEndpoint.Auth.ExecuteAuthRest<Authentication.EnterpriseUserAddAliasRequestV2, Authentication.EnterpriseUserAddAliasResponse>("enterprise/enterprise_user_add_alias", rq, 1);
                    int successes = 0;
                    int failures = 0;
                    foreach(var st in rs.Status)
                    {
                        // A failed status for a known user is logged by email; a failed status
                        // with no matching user only counts toward the failure total.
                        if (st.Status != "success")
                        {
                            var user = adUsers.Values.FirstOrDefault(x => x.KSID == st.EnterpriseUserId);
                            if (user != null)
                            {
                                WriteLog($"Add user {user.Email} alias error: {st.Status}", "", System.Diagnostics.EventLogEntryType.Information, true);
                            }
                            else
                            {
                                failures++;
                            }
                        }
                        else
                        {
                            successes++;
                        }
                    }
                    if (failures > 0)
                    {
                        WriteLog($"Failed to add aliases for {failures} user(s)", "", System.Diagnostics.EventLogEntryType.Information, true);
                    }
                    if (successes > 0)
                    {
                        WriteLog($"Successfully added aliases for {successes} user(s)", "", System.Diagnostics.EventLogEntryType.Information, true);
                    }
                }
                catch (Exception e)
                {
                    WriteLog($"Add user aliases API error: {e.Message}", "", System.Diagnostics.EventLogEntryType.Warning, true);
                }
            }
            if (commands.Count > 0)
            {
                // Process Updates
                if (addedUsers > 0)
                {
                    WriteLog($"{addedUsers} User(s) to Invite.", "", System.Diagnostics.EventLogEntryType.Information, true);
                }
                if (updatedUsers > 0)
                {
                    WriteLog($"{updatedUsers} User(s) to Update.", "", System.Diagnostics.EventLogEntryType.Information, true);
                }
                if (disabledUsers > 0)
                {
                    WriteLog($"{disabledUsers} User(s) to Disable.", "", System.Diagnostics.EventLogEntryType.Information, true);
                }
                if (unlockedUsers > 0)
                {
                    WriteLog($"{unlockedUsers} User(s) to Enable.", "", System.Diagnostics.EventLogEntryType.Information, true);
                }
                if (deletedPendingUsers > 0)
                {
                    WriteLog($"{deletedPendingUsers} Pending User(s) to Delete.", "", System.Diagnostics.EventLogEntryType.Information, true);
                }
                // Counts are logged first, and then all invites, updates and lock changes run in
                // one batch.
                var res = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
                if (res.IsSuccess)
                {
                    for (int i = 0; i < res.Results.Count; i++)
                    {
                        var rs = res.Results[i];
                        if (rs.IsSuccess)
                            continue;
                        // Results are matched to commands by index.
                        var cmd = commands[i];
                        if (cmd is EnterpriseUserCommand eu)
                        {
                            var user = adUsers.Values.FirstOrDefault(x => x.KSID == eu.EnterpriseUserId);
                            if (user == null)
                                continue;
                            if (eu.Command == "enterprise_user_add")
                            {
                                // Email_already_taken resets KSID and ParentKSID to -1 and keeps
                                // the user off the failed list; other add errors mark the user
                                // failed. Failed updates and locks are only logged.
                                if (rs.resultCode == "Email_already_taken")
                                {
                                    user.KSID = -1;
                                    user.ParentKSID = -1;
                                }
                                else
                                {
                                    failedUserGuids.Add(user.ADGUID);
                                }
                            }
                            WriteLog($"User \"{user.Email}\" Keeper Sync Error ({rs.resultCode}): {rs.message}.", "", System.Diagnostics.EventLogEntryType.Warning);
                        }
                    }
                    // Fewer results than commands means the server stopped the batch early, so the
                    // later commands were not applied.
                    if (res.Results.Count < commands.Count)
                    {
                        WriteLog("User sync has been canceled. Please fix errors and run sync again.", "", System.Diagnostics.EventLogEntryType.Warning);
                    }
                }
                else
                {
                    WriteLog($"User Sync Failed ({res.resultCode}): {res.message}", "ad_query_failure", System.Diagnostics.EventLogEntryType.Error);
                }
            }

            // Users that were skipped as disabled, or that got no enterprise id, are not in this
            // list.
            return failedUserGuids;
        }
       
    }
}
