/*
 * Reconciles team membership and team existence and turns queued teams into full teams.
 * SyncTeamMembership treats created and queued teams alike. It diffs AD-expected (team, user)
 * pairs against the union of both server membership lists, then sends team_queue_user for
 * additions and team_enterprise_user_remove for removals. SyncDeleteTeams deletes mapped teams
 * that no AD team links to, sparing teams whose AD entry failed. ApproveQueuedTeams sends team_add
 * with freshly generated keys, and every batch matches results to commands by index.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using BrivaLin;
using ZenviFen.DataAccess;
using ZenviFen.KeeperApi;
using KeeperSecurity.Authentication;
using KeeperSecurity.Authentication.Async;
using KeeperSecurity.Commands;
using KeeperSecurity.Utils;
using Org.BouncyCastle.Crypto.Parameters;
using BrivaLin.Data;
using System.IO.Pipes;
using System.Net.NetworkInformation;

namespace ZenviFen
{
    public partial class JalbeVex : ServiceBase, BrivaLin.IKeeperServiceV1
    {
        /// <summary>
        /// Pairs touching unlinked created teams, failed teams or failed users are left as they
        /// are; additions also need the team and user to be known on the server.
        /// </summary>
        internal async Task SyncTeamMembership(
            IEnumerable<KSTeam> adTeam, 
            IEnumerable<KSUser> adUsers, 
            IEnumerable<string> failedTeams, 
            IEnumerable<string> failedUsers,
            IEnumerable<KeeperUser> keeperUsers,
            IEnumerable<KeeperTeam> keeperTeams,
            IEnumerable<KeeperQueuedTeam> keeperQueuedTeams,
            IEnumerable<KeeperTeamUser> teamMembership, 
            IEnumerable<KeeperQueuedTeamUser> queuedTeamMembership,
            BridgeEndpoint bridgeEndpoint)
        {
            // Maps AD team GUID to team UID; teams with an empty TeamID are not linked, and a
            // repeated GUID keeps the last TeamID.
            var teamLookup = new Dictionary<string, string>();
            foreach (var team in adTeam)
            {
                if (!string.IsNullOrEmpty(team.TeamID))
                {
                    teamLookup[team.ADGUID] = team.TeamID;
                }
            }

            var teamIds = new HashSet<string>(teamLookup.Values);
            // The value marks a queued team: created teams get false and queued teams true. A UID
            // present in both lists ends as true because queued teams are written second. Only
            // linked teams are kept.
            var keeperTeamLookup = new Dictionary<string, bool>();
            if (keeperTeams != null)
            {
                foreach (var team in keeperTeams.Where(x => teamIds.Contains(x.TeamUid)))
                {
                    keeperTeamLookup[team.TeamUid] = false;
                }
            }

            if (keeperQueuedTeams != null)
            {
                foreach (var team in keeperQueuedTeams.Where(x => teamIds.Contains(x.TeamUid)))
                {
                    keeperTeamLookup[team.TeamUid] = true;
                }
            }

            // Holds created teams no AD team links to, plus linked teams whose AD GUID is in
            // failedTeams. Example: created {A,B,C}, linked {B,C}, C failed gives {A,C}.
            ISet<string> skipTeams = new HashSet<string>();
            if (keeperTeams != null)
            {
                skipTeams.UnionWith(keeperTeams.Select(x=>x.TeamUid));
            }

            skipTeams.ExceptWith(teamLookup.Values);
            foreach (var ft in failedTeams)
            {
                if (teamLookup.TryGetValue(ft, out var teamId))
                {
                    skipTeams.Add(teamId);
                }
            }

            // Same linking rule as teams: only users with a positive KSID count, and a repeated
            // GUID keeps the last KSID.
            var userLookup = new Dictionary<string, long>();
            foreach (var user in adUsers)
            {
                if (user.KSID > 0)
                {
                    userLookup[user.ADGUID] = user.KSID;
                }
            }

            var keeperUserLookup = new Dictionary<long, KeeperUser>();
            if (keeperUsers != null)
            {
                var userIds = new HashSet<long>(userLookup.Values);
                foreach (var user in keeperUsers.Where(x => userIds.Contains(x.EnterpriseUserId)))
                {
                    keeperUserLookup.Add(user.EnterpriseUserId, user);
                }
            }

            // Users whose AD entry failed keep their current team memberships untouched in both
            // passes.
            ISet<long> skipUsers = new HashSet<long>();
            foreach (var fu in failedUsers)
            {
                if (userLookup.TryGetValue(fu, out var userId))
                {
                    skipUsers.Add(userId);
                }
            }

            // Expected pairs come from each linked user's MemberOfTeam GUIDs; GUIDs of teams with
            // no UID are dropped.
            var expectedMembership = new List<TeamMembership>();
            foreach (var user in adUsers.Where(x => x.KSID > 0))
            {
                if (user.MemberOfTeam != null)
                {
                    foreach (var teamGuid in user.MemberOfTeam)
                    {
                        if (teamLookup.TryGetValue(teamGuid, out var teamId))
                        {
                            expectedMembership.Add(new TeamMembership(teamId, user.KSID));
                        }
                    }
                }
            }

            // Only the user is checked here; unlinked created teams are filtered out later through
            // skipTeams in the removal pass.
            var currentMembership = new List<TeamMembership>();
            if (teamMembership != null)
            {
                foreach (var tu in teamMembership)
                {
                    if (keeperUserLookup.ContainsKey(tu.EnterpriseUserId))
                    {
                        currentMembership.Add(new TeamMembership(tu.TeamUid, tu.EnterpriseUserId));
                    }
                }
            }

            // Each queued team lists its user ids; every linked user in the list becomes a current
            // pair, so a user already queued is not queued again.
            if (queuedTeamMembership != null)
            {
                foreach (var qtu in queuedTeamMembership)
                {
                    if (qtu.Users != null)
                    {
                        foreach (var userId in qtu.Users)
                        {
                            if (keeperUserLookup.ContainsKey(userId))
                            {
                                currentMembership.Add(new TeamMembership(qtu.TeamUid, userId));
                            }
                        }
                    }
                }
            }

            // A default TeamMembership serves as the comparer; the SortedSet deduplicates and
            // matches pairs through it, not by reference.
            var comparer = new TeamMembership();
            var set = new SortedSet<TeamMembership>(comparer);
            var commands = new List<IExecuteSubCommand>();

            set.Clear();
            set.UnionWith(expectedMembership);
            // Pairs to add are expected minus current. Example: expected {(T1,10),(T2,10)} and
            // current {(T2,10),(T3,11)} give {(T1,10)}, and the removal pass gives {(T3,11)}.
            set.ExceptWith(currentMembership);
            foreach (var pair in set)
            {
                var teamUid = pair.TeamUid;
                var userId = pair.UserId;
                if (!skipTeams.Contains(teamUid) && !skipUsers.Contains(userId))
                {
                    // Created and queued teams both receive the same team_queue_user command; a
                    // team or user unknown to the server drops the pair silently.
                    if (keeperTeamLookup.TryGetValue(teamUid, out var teamIsQueued) && keeperUserLookup.TryGetValue(userId, out var user))
                    {
                        commands.Add(new TeamMembershipCommand
                        {
                            Command = "team_queue_user",
                            TeamUid = teamUid,
                            EnterpriseUserId = userId
                        });
                    }
                }
            }
            set.Clear();

            set.UnionWith(currentMembership);
            // Pairs to remove are current minus expected; unlike additions, no team lookup is
            // required.
            set.ExceptWith(expectedMembership);
            foreach (var pair in set)
            {
                var teamUid = pair.TeamUid;
                var userId = pair.UserId;
                if (!skipTeams.Contains(teamUid) && !skipUsers.Contains(userId))
                {
                    commands.Add(new TeamMembershipCommand
                    {
                        Command = "team_enterprise_user_remove",
                        TeamUid = teamUid,
                        EnterpriseUserId = userId
                    });
                }
            }

            // Counts are only for the summary log lines written before the batch is sent.
            if (commands.Count > 0)
            {
                var membershipsToAdd = 0;
                var membershipsToRemove = 0;
                var otherRequests = 0;
                foreach (var rq in commands)
                {
                    switch (rq.Command)
                    {
                        case "team_enterprise_user_remove":
                            membershipsToRemove++;
                            break;
                        case "team_queue_user":
                            membershipsToAdd++;
                            break;
                        default:
                            otherRequests++;
                            break;
                    }
                }

                if (membershipsToAdd > 0)
                {
                    WriteLog($"{membershipsToAdd} Team Membership(s) to Add.", string.Empty, EventLogEntryType.Information, true);
                }
                if (membershipsToRemove > 0)
                {
                    WriteLog($"{membershipsToRemove} Team Membership(s) to Remove.", string.Empty, EventLogEntryType.Information, true);
                }

                if (otherRequests > 0)
                {
                    WriteLog($"{otherRequests} Other Team Membership requests.", string.Empty, EventLogEntryType.Information, true);
                }

                // One batch call with the bridge session; when the batch as a whole fails, only a
                // single error line is logged.
                var execRs = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
                if (execRs.IsSuccess)
                {
                    var membershipsAddFailed = 0;
                    var membershipsRemoveFailed = 0;
                    otherRequests = 0;
                    for (var i = 0; i < execRs.Results.Count; i++)
                    {
                        // The cast throws InvalidCastException if a result is not a
                        // KeeperApiResponse.
                        var rs = (KeeperApiResponse) execRs.Results[i];
                        if (!rs.IsSuccess)
                        {
                            var rq = commands[i];
                            if (rq is TeamMembershipCommand tm)
                            {
                                // At most ten detailed lines are written, counted before the
                                // increment, and teams appear by UID since no team names are
                                // looked up here.
                                if (membershipsAddFailed + membershipsRemoveFailed + otherRequests < 10)
                                {
                                    if (keeperUserLookup.TryGetValue(tm.EnterpriseUserId, out var user))
                                    {
                                        var teamName = "UID: " + tm.TeamUid;
                                        WriteLog($"User \"{user.Username}\" in Team \"{teamName}\". Command \"{tm.Command}\" Error ({rs.resultCode}): {rs.message}", string.Empty, EventLogEntryType.Information, true);
                                    }
                                }

                                switch (tm.Command)
                                {
                                    case "team_enterprise_user_remove":
                                        membershipsRemoveFailed++;
                                        break;
                                    case "team_queue_user":
                                        membershipsAddFailed++;
                                        break;
                                    default:
                                        otherRequests++;
                                        break;
                                }
                            }
                        }
                    }

                    if (membershipsAddFailed > 0)
                    {
                        WriteLog($"{membershipsAddFailed} Team Membership(s) Failed to Add.", string.Empty, EventLogEntryType.Error);
                    }
                    if (membershipsRemoveFailed > 0)
                    {
                        WriteLog($"{membershipsRemoveFailed} Team Membership(s) Failed to Remove.", string.Empty, EventLogEntryType.Error);
                    }

                    if (otherRequests > 0)
                    {
                        WriteLog($"{otherRequests} Other Team Membership commands failed .", string.Empty, EventLogEntryType.Error);
                    }
                }
                else
                {
                    WriteLog($"Team Membership Sync Failed ({execRs.resultCode}): {execRs.message}", string.Empty, EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Deletes created teams whose UID no AD team links to and that the local mapping table
        /// records. Teams mapped to a failed AD GUID are never deleted. Returns the UIDs whose
        /// delete succeeded, or an empty sequence when nothing qualifies or the batch call fails.
        /// </summary>
        internal async Task<IEnumerable<string>> SyncDeleteTeams(IEnumerable<KSTeam> ad, IEnumerable<string> failedTeams, IEnumerable<KeeperTeam> keeperTeams, IEnumerable<KeeperQueuedTeam> keeperQueued, BridgeEndpoint bridgeEndpoint)
        {
            var teamLookup = new Dictionary<string, KeeperTeam>();
            if (keeperTeams != null)
            {
                foreach (var team in keeperTeams)
                {
                    // Add throws ArgumentException on a repeated TeamUid, here and in the queued
                    // lookup below.
                    teamLookup.Add(team.TeamUid, team);
                }
            }

            var queuedTeamLookup = new Dictionary<string, KeeperQueuedTeam>();
            if (keeperQueued != null)
            {
                foreach (var queuedTeam in keeperQueued)
                {
                    queuedTeamLookup.Add(queuedTeam.TeamUid, queuedTeam);
                }
            }

            // failedTeams holds AD GUIDs, and the mapping table converts them to team UIDs so a
            // failed AD team's server team is spared.
            var skipTeamGuid = new HashSet<string>(failedTeams);
            var mappedTeamUids = new HashSet<string>();
            var skipTeamUids = new HashSet<string>();
            foreach (var link in StorageManager.GetTeamMapping(DbConnection))
            {
                mappedTeamUids.Add(link.Uid);
                if (skipTeamGuid.Contains(link.AdGuid))
                {
                    skipTeamUids.Add(link.Uid);
                }
            }

            var unmatchedTeamUids = new HashSet<string>(teamLookup.Keys);
            // Example: created teams {A,B,C,D}, AD linked {A}, mapping {B, C}, C's GUID failed
            // gives unmatched {B,D}; D is unmapped and only logged, and B is deleted.
            unmatchedTeamUids.ExceptWith(ad.Where(x => !string.IsNullOrEmpty(x.TeamID)).Select(x => x.TeamID));
            unmatchedTeamUids.ExceptWith(skipTeamUids);
            var keeperCreatedTeamUids = new HashSet<string>(unmatchedTeamUids.Where(x => !mappedTeamUids.Contains(x)));
            if (keeperCreatedTeamUids.Count > 0)
            {
                foreach (var uid in keeperCreatedTeamUids)
                {
                    if (teamLookup.TryGetValue(uid, out var team))
                    {
                        WriteLog($"Team \"{team.Name}\" is ignored by the Enterprise Bridge since it might be created in the Keeper Console.", string.Empty,
                            EventLogEntryType.Information, true);
                    }
                }
            }

            // Removing the unmapped UIDs leaves only mapped ones, the teams recorded in the
            // mapping table.
            var bridgeCreatedTeamUids = new HashSet<string>(unmatchedTeamUids.Where(x => !keeperCreatedTeamUids.Contains(x)));
            bridgeCreatedTeamUids.ExceptWith(skipTeamUids);
            if (bridgeCreatedTeamUids.Count == 0)
            {
                return Enumerable.Empty<string>();
            }

            WriteLog($"{bridgeCreatedTeamUids.Count} Team(s) to Delete.", string.Empty, EventLogEntryType.Information, true);

            var commands = new List<IExecuteSubCommand>();
            foreach (var teamUid in bridgeCreatedTeamUids)
            {
                commands.Add(new TeamCommand
                {
                    Command = "team_delete",
                    TeamUid = teamUid
                });
            }

            var rs = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
            if (!rs.IsSuccess)
            {
                WriteLog($"Team Delete Failed ({rs.resultCode}): {rs.message}", @"ad_query_failure", EventLogEntryType.Error);
                return Enumerable.Empty<string>();
            }

            for (var i = 0; i < rs.Results.Count; i++)
            {
                if (!rs.Results[i].IsSuccess)
                {
                    var rq = commands[i];
                    if (rq is TeamCommand t)
                    {
                        // Failed deletes leave the returned set, so the caller gets only the teams
                        // reported as deleted.
                        bridgeCreatedTeamUids.Remove(t.TeamUid);
                        if (teamLookup.TryGetValue(t.TeamUid, out var team))
                        {
                            WriteLog($"Keeper Team \"{team.Name}\" Delete Error ({rs.Results[i].resultCode}): {rs.Results[i].message}.",
                                string.Empty, EventLogEntryType.Warning);
                        }
                        else if (queuedTeamLookup.TryGetValue(t.TeamUid, out var queuedTeam))
                        {
                            WriteLog($"Keeper Queued Team \"{queuedTeam.Name}\" Delete Error ({rs.Results[i].resultCode}): {rs.Results[i].message}.",
                                string.Empty, EventLogEntryType.Warning);
                        }
                    }
                }
            }

            return bridgeCreatedTeamUids;
        }

        /// <summary>
        /// For each queued team, sends team_add with the same UID, name and node. A fresh random
        /// team key is stored twice, encrypted with the session data key and with the bridge tree
        /// key. A new EC key pair always goes along, with its private half encrypted under the team
        /// key; an RSA pair is added only when ForbidKeyType2 is false.
        /// </summary>
        internal async Task ApproveQueuedTeams(IEnumerable<KeeperQueuedTeam> queuedTeams, IAuthentication auth)
        {
            var queuedTeamLookup = new Dictionary<string, KeeperQueuedTeam>();
            if (queuedTeams != null)
            {
                foreach (var queuedTeam in queuedTeams)
                {
                    // Add throws ArgumentException on a repeated TeamUid, so each queued team
                    // yields exactly one command.
                    queuedTeamLookup.Add(queuedTeam.TeamUid, queuedTeam);
                }
            }

            var commands = new List<IExecuteSubCommand>();
            foreach (var qt in queuedTeamLookup.Values)
            {
                // A new key per team; it is never sent unencrypted, only in the wrapped forms
                // below.
                var teamKey = CryptoUtils.GenerateEncryptionKey();
                var taRq = new TeamAddCommand
                {
                    Command = "team_add",
                    TeamUid = qt.TeamUid,
                    TeamName = qt.Name,
                    RestrictEdit = false,
                    RestrictShare = false,
                    RestrictView = false,
                    NodeId = qt.NodeId,
                    TeamKey = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptAesV1(teamKey, auth.AuthContext.DataKey)),
                    ManageOnly = true,
                    EncryptedTeamKey = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptAesV2(teamKey, _brgSettings.TreeKey, 12))
                };
                // The EC private key is encrypted with the team key itself, so only holders of the
                // team key can open it.
                CryptoUtils.GenerateEcKey(out var ecPrivateKey, out var ecPublicKey);
                var encryptedEcPrivateKey = CryptoUtils.EncryptAesV2(CryptoUtils.UnloadEcPrivateKey(ecPrivateKey), teamKey, 12);
                taRq.EccPublicKey = CryptoUtils.Base64UrlEncode(CryptoUtils.UnloadEcPublicKey(ecPublicKey));
                taRq.EccPrivateKey = CryptoUtils.Base64UrlEncode(encryptedEcPrivateKey);

                // RSA keys are generated only when the session allows them, mirroring the
                // ECC-over-RSA choice used for admin role keys.
                if (!auth.AuthContext.ForbidKeyType2)
                {
                    CryptoUtils.GenerateRsaKey(out var rsaPrivateKey, out var rsaPublicKey);
                    var encryptedRsaPrivateKey = CryptoUtils.EncryptAesV1(CryptoUtils.UnloadRsaPrivateKey(rsaPrivateKey), teamKey);
                    taRq.RsaPublicKey = CryptoUtils.Base64UrlEncode(CryptoUtils.UnloadRsaPublicKey(rsaPublicKey));
                    taRq.RsaPrivateKey = CryptoUtils.Base64UrlEncode(encryptedRsaPrivateKey);
                }

                commands.Add(taRq);
            }

            if (commands.Count > 0)
            {
                WriteLog($"{commands.Count} Team(s) to Approve.", string.Empty, EventLogEntryType.Information, true);
                // Sent with the auth passed in, whose DataKey encrypted TeamKey above.
                var rs = await EncCommands.ExecuteCommand(commands, auth, ReportExecuteProgress);
                if (!rs.IsSuccess)
                {
                    WriteLog($"Team Approve Batch Failed ({rs.resultCode}): {rs.message}", @"ad_query_failure", EventLogEntryType.Error);
                    return;
                }

                for (var i = 0; i < rs.Results.Count; i++)
                {
                    if (!rs.Results[i].IsSuccess)
                    {
                        var rq = commands[i];
                        if (rq is TeamAddCommand ta)
                        {
                            // Uses the queued team's name when it is known and falls back to the
                            // UID otherwise.
                            var teamName = queuedTeamLookup.TryGetValue(ta.TeamUid, out var queuedTeam)
                                ? queuedTeam.Name
                                : ta.TeamUid;
                            WriteLog($"Keeper Team \"{teamName}\" Add Error ({rs.Results[i].resultCode}): {rs.Results[i].message}.",
                                string.Empty, EventLogEntryType.Warning);
                        }
                    }
                }
            }
        }
    }
}
