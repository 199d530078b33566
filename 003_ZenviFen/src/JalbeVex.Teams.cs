/*
 * Holds the service's control operations: saving settings, starting a sync cycle, reporting
 * status, checking an LDAP administrator login, and matching directory teams to Keeper teams.
 * SetEnterpriseSettings and RunCycle both do nothing while _polling is set and reply "InProgress"
 * instead. Team sync runs in two steps. SyncTeams indexes the three input lists into dictionaries,
 * and MatchTeams writes a TeamID and Queued flag onto each directory team it can pair. SyncTeams
 * then turns the result into add, queue and update commands and sends them as one batch. GetStatus
 * builds its result from the shared ADLOGGEDIN, ADOFFLINE and KEEPEROFFLINE flags, and code here
 * sets KEEPEROFFLINE.
 */
using System;
using Google.Protobuf;
using KeeperSecurity.Authentication;
using KeeperSecurity.Sdk;
using KeeperSecurity.Utils;
using ZenviFen.DataAccess;
using ZenviFen.KeeperApi;
using System.ServiceProcess;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Constants = KeeperSecurity.Sdk.Constants;
using System.Collections.Concurrent;
using BrivaLin;
using BrivaLin.Data;
using BrivaLin.Service;
using KeeperDirectoryServices.DataAccess;

namespace ZenviFen
{
    public partial class JalbeVex : ServiceBase, IKeeperServiceV1
    {
        /// <summary>
        /// The "SetSuccessful" refresh is sent before the background check runs. A failed endpoint
        /// check therefore shows up only later, as a KeeperOffline status, and never as a failed
        /// save.
        /// </summary>
        public void SetEnterpriseSettings(EnterpriseSettings es)
        {
            if (!_polling)
            {
                var ss = new ServiceSettings(es);
                // Settings are written to the database before _svcSettings is replaced. If the
                // write throws, the exception leaves the method and the in-memory settings keep
                // their old value.
                StorageManager.WriteServiceSettings(ss, DbConnection);
                _svcSettings = ss;

                KeeperService.SendRefresh(RefreshType.Settings, null, "SetSuccessful");
                // The task is not awaited, so the method returns while authorization and the
                // connectivity check are still running.
                Task.Run(async () =>
                {
                    AuthorizeADPrinciple();

                    try
                    {
                        // The endpoint is fetched only to prove Keeper can be reached, then
                        // disposed at once.
                        var auth = await GetKeeperEndpoint();
                        auth.Dispose();
                    }
                    catch (Exception)
                    {
                        // Any exception marks Keeper offline. A successful check does not clear
                        // this flag here.
                        KEEPEROFFLINE = true;
                    }
                    finally
                    {
                        // The finally block sends the status on both success and failure, so
                        // listeners always get the result of the check.
                        SendStatus();
                    }
                });
            }
            else
            {
                KeeperService.SendRefresh(RefreshType.Execute, null, "InProgress");
            }
        }

        /// <summary>
        /// Uses the same _polling guard as SetEnterpriseSettings, so a second request during a
        /// cycle gets "InProgress" and no new cycle starts.
        /// </summary>
        public void RunCycle(bool zeroOverride)
        {
            if (!_polling)
            {
                StartPolling(zeroOverride);
            }
            else
            {
                KeeperService.SendRefresh(RefreshType.Execute, null, "InProgress");
            }
        }

        /// <summary>
        /// Each active problem adds its own bit. For example, not logged in to AD while Keeper is
        /// offline gives ADUnauthorized | KeeperOffline, and with no problems the result stays
        /// NoError.
        /// </summary>
        public ServiceErrorType GetStatus()
        {
            var errType = ServiceErrorType.NoError;
            if (!ADLOGGEDIN) errType |= ServiceErrorType.ADUnauthorized;
            if (ADOFFLINE) errType |= ServiceErrorType.ADOffline;
            if (KEEPEROFFLINE) errType |= ServiceErrorType.KeeperOffline;
            return errType;
        }

        public void SendStatus()
        {
            KeeperService.SendServiceError(GetStatus());
        }

        /// <summary>
        /// Returns the stored count and does not query Keeper.
        /// </summary>
        public int GetKeeperUserCount()
        {
            return _kpUserCount;
        }

        /// <summary>
        /// An empty domain controller name means OpenLDAP mode. In that mode the requested server
        /// must equal the configured LDAPHost, ignoring case. In AD mode ldapServer is not used as
        /// the host, and the discovered domain controller is bound instead.
        /// </summary>
        public bool Login(string user, string pass, string ldapServer, string ldapPort, bool ssl, bool useGC, int sslCertErrors)
        {
            var domain = SettingsQueryExtensions.GetDomainController();
            var isOpenLdap = string.IsNullOrEmpty(domain);
            if (isOpenLdap)
            {
                // With no LDAPHost configured yet, any OpenLDAP server is accepted.
                if (!string.IsNullOrEmpty(_svcSettings.LDAPHost))
                {
                    if (!string.Equals(ldapServer, _svcSettings.LDAPHost, StringComparison.InvariantCultureIgnoreCase))
                    {
                        WriteLog(
                            "Attempt to bind to " + ldapServer + " domain. Service is already configured to serve " +
                            _svcSettings.LDAPHost + " domain.",  "local_failure", EventLogEntryType.Error);
                        return false;
                    }
                }
            }
            // TryParse sets the out value to 0 when it fails, so text such as "abc" or "70000"
            // (above the ushort range) leaves the port at 0.
            ushort ldapPortNumber = 0;
            if (!string.IsNullOrEmpty(ldapPort))
            {
                ushort.TryParse(ldapPort, out ldapPortNumber);
            }
            var connectionParameters = new LdapConnectionParameters
            {
                IsOpenLdap = isOpenLdap,
                Host = isOpenLdap ? ldapServer : domain,
                Port = ldapPortNumber,
                UseSsl = ssl,
                CertificateIssueLevel = sslCertErrors,
                UseGc = useGC,
            };
            string error;
            // The configured AdminGroup is passed to the bind together with the user's
            // credentials.
            var success = KPLib.LdapBindUser(connectionParameters, user, pass, _svcSettings.AdminGroup, out error);
            if (!success)
            {
                // The message names ldapServer even in AD mode, where the bind actually went to
                // the domain controller.
                WriteLog("Login failed for " + user + " on domain " + ldapServer + ": " + error, "local_failure", EventLogEntryType.Error);
            }
            return success;
        }

        public void Logoff()
        {

        }

        /// <summary>
        /// The in-memory bridge settings are reset before the delete is tried, so they stay cleared
        /// even when the database delete fails.
        /// </summary>
        private void UnregisterBridge(string message)
        {
            _brgSettings = new BridgeSettings();
            string error;
            var deleted = StorageManager.DeleteBridge(DbConnection, out error);
            // Status and the "UnRegistered" refresh are sent only after the local record is gone.
            if (deleted)
            {
                KEEPEROFFLINE = true;
                SendStatus();
                KeeperService.SendRefresh(RefreshType.UnRegistered, message, "UnRegistered");
            }
            else
            {
                WriteLog("Unable to delete bridge instance from local DB: " + error, "local_failure", EventLogEntryType.Error);
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "JalbeVex";
        }

        /// <summary>
        /// Pairs directory teams that have no TeamID with Keeper teams in three passes. Pass 0
        /// matches by AD GUID, using stored mappings plus the ADGUID of queued teams. Pass 1
        /// matches by the DN path of queued teams. Pass 2 matches by name across queued and active
        /// teams. A final step hands leftover queued teams to teams still unmatched.
        /// </summary>
        private void MatchTeams(IDictionary<string, KSTeam> adTeams, IDictionary<string, KeeperTeam> keeperTeams,
            IDictionary<string, KeeperQueuedTeam> keeperQueuedTeams)
        {
            // Keeper team uids already claimed. Each Keeper team can be paired with at most one
            // directory team.
            var matchedTeams = new HashSet<string>();

            // Maps a match key (GUID, DN path or name) to candidate uids. Keys are compared
            // ignoring case in every pass.
            var candidates = new Dictionary<string, HashSet<string>>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var ctn in Enumerable.Range(0, 3))
            {
                candidates.Clear();

                if (ctn == 0)
                {
                    foreach (var x in StorageManager.GetTeamMapping(DbConnection))
                    {
                        if (!matchedTeams.Contains(x.Uid))
                        {
                            // Indexer assignment means a later mapping row with the same AdGuid
                            // replaces an earlier one. Queued teams are then added to that set.
                            candidates[x.AdGuid] = new HashSet<string>(new[] {x.Uid});
                        }
                    }

                    foreach (var qt in keeperQueuedTeams.Values.Where(x => !matchedTeams.Contains(x.TeamUid)))
                    {
                        if (!string.IsNullOrEmpty(qt.ADGUID))
                        {
                            HashSet<string> uids;
                            if (!candidates.TryGetValue(qt.ADGUID, out uids))
                            {
                                uids = new HashSet<string>();
                                candidates.Add(qt.ADGUID, uids);
                            }

                            uids.Add(qt.TeamUid);
                        }
                    }
                }
                else if (ctn == 1)
                {
                    foreach (var qt in keeperQueuedTeams.Values.Where(x => !matchedTeams.Contains(x.TeamUid)))
                    {
                        if (!string.IsNullOrEmpty(qt.DNPath))
                        {
                            // Only one uid is kept per DN path. A later queued team with the same
                            // path replaces the earlier one.
                            candidates[qt.DNPath] = new HashSet<string>(new[] {qt.TeamUid});
                        }
                    }
                }
                else if (ctn == 2)
                {
                    // Queued teams come before active teams in this sequence. Every uid that
                    // shares a name is collected under that name.
                    var names = keeperQueuedTeams.Values.Select(x => Tuple.Create(x.TeamUid, x.Name))
                        .Concat(keeperTeams.Values.Select(x => Tuple.Create(x.TeamUid, x.Name)))
                        .Where(x => !matchedTeams.Contains(x.Item1));

                    foreach (var tup in names)
                    {
                        var name = tup.Item2;
                        if (!candidates.TryGetValue(name, out var uids))
                        {
                            uids = new HashSet<string>();
                            candidates.Add(name, uids);
                        }

                        uids.Add(tup.Item1);
                    }
                }

                // A pass with no candidates is skipped, and the cnt check below does not run for
                // it.
                if (candidates.Count <= 0) continue;
                // cnt counts the unmatched directory teams seen in this pass and drops on each
                // match. Example: 3 teams with 3 matches in pass 0 gives 0, and the later passes
                // are skipped. With 2 matches the count is 1, and pass 1 runs.
                var cnt = 0;
                // The filter is evaluated lazily, so teams matched in an earlier pass or earlier
                // in this pass are skipped.
                foreach (var t in adTeams.Values.Where(x => string.IsNullOrEmpty(x.TeamID)))
                {
                    cnt++;
                    string adTeamGuid = null;
                    switch (ctn)
                    {
                        case 0:
                            adTeamGuid = t.ADGUID;
                            break;

                        case 1:
                            adTeamGuid = t.DNPath;
                            break;

                        case 2:
                            adTeamGuid = t.Name;
                            break;
                    }
                    if (!string.IsNullOrEmpty(adTeamGuid))
                    {
                        if (candidates.TryGetValue(adTeamGuid, out var teamUids))
                        {
                            // Candidates are removed from the set as they are tried, even when
                            // they do not match. HashSet order is unspecified, so which of several
                            // same-named teams wins is not defined.
                            while (teamUids.Count > 0)
                            {
                                var uid = teamUids.FirstOrDefault();
                                if (!string.IsNullOrEmpty(uid))
                                {
                                    teamUids.Remove(uid);
                                }

                                if (matchedTeams.Contains(uid)) continue;
                                
                                // The queued dictionary is checked first, so a uid present in both
                                // dictionaries is paired as a queued team.
                                if (keeperQueuedTeams.TryGetValue(uid, out var queuedTeamMatch))
                                {
                                    t.TeamID = queuedTeamMatch.TeamUid;
                                    t.Queued = true;
                                    matchedTeams.Add(uid);
                                    cnt--;
                                    break;
                                }

                                // A mapped uid found in neither dictionary is dropped, and the
                                // next candidate is tried.
                                if (keeperTeams.TryGetValue(uid, out var teamMatch))
                                {
                                    t.TeamID = teamMatch.TeamUid;
                                    t.Queued = false;
                                    matchedTeams.Add(uid);
                                    cnt--;
                                    break;
                                }
                            }
                        }
                    }

                }

                if (cnt == 0) break;
            }

            var unassignedTeams = adTeams.Values.Where(x => string.IsNullOrEmpty(x.TeamID)).ToArray();
            if (unassignedTeams.Length == 0) return;
            // Only queued teams are used for the fallback. Active Keeper teams are never assigned
            // without a key match, so every entry is flagged true.
            var assignableTeams = keeperQueuedTeams.Values
                .Where(x => !matchedTeams.Contains(x.TeamUid))
                .Select(x => Tuple.Create(x.TeamUid, true));

            var candidateTeams = new Queue<Tuple<string, bool>>(assignableTeams);

            // Each remaining directory team takes the next unclaimed queued team in queue order.
            // Example: with 2 unmatched teams and 1 queued team left, the first team gets it, the
            // queue empties, and the second team keeps an empty TeamID.
            foreach (var adTeam in unassignedTeams)
            {
                while (candidateTeams.Count > 0)
                {
                    var candidate = candidateTeams.Dequeue();
                    if (!matchedTeams.Contains(candidate.Item1))
                    {
                        if (candidate.Item2)
                        {
                            if (keeperQueuedTeams.ContainsKey(candidate.Item1))
                            {
                                adTeam.TeamID = candidate.Item1;
                                adTeam.Queued = true;
                                matchedTeams.Add(candidate.Item1);
                                break;
                            }
                        }
                    }
                }

                if (candidateTeams.Count == 0) break;
            }
        }

        /// <summary>
        /// Returns the ADGUIDs of teams whose add or update command failed. MatchTeams sets TeamID
        /// and Queued on the caller's KSTeam objects, so callers see those changes.
        /// </summary>
        internal async Task<IEnumerable<string>> SyncTeams(IEnumerable<KSTeam> ad, 
            IEnumerable<KeeperTeam> keeper, 
            IEnumerable<KeeperQueuedTeam> keeperQueued,
            BridgeEndpoint bridgeEndpoint)
        {
            // get AD team list
            var adTeams = new Dictionary<string, KSTeam>();
            foreach (var team in ad)
            {
                // Keyed by ADGUID, so with duplicate GUIDs the last team wins.
                adTeams[team.ADGUID] = team;
            }

            // With no directory teams, no commands are sent and an empty result is returned.
            if (adTeams.Count == 0) return Enumerable.Empty<string>();

            var keeperTeams = new Dictionary<string, KeeperTeam>();
            // Null Keeper lists are treated as empty.
            if (keeper != null)
            {
                foreach (var team in keeper)
                {
                    keeperTeams[team.TeamUid] = team;
                }
            }

            var keeperQueuedTeams = new Dictionary<string, KeeperQueuedTeam>();
            if (keeperQueued != null)
            {
                foreach (var team in keeperQueued)
                {
                    keeperQueuedTeams[team.TeamUid] = team;
                }
            }
                        
            MatchTeams(adTeams, keeperTeams, keeperQueuedTeams);

            var commands = new List<IExecuteSubCommand>();

            var addedQueuedTeams = 0;
            var updatedQueuedTeams = 0;
            var addedTeams = 0;
            var updatedTeams = 0;

            var failedTeamGuids = new List<string>();

            foreach (var team in adTeams.Values)
            {
                if (string.IsNullOrEmpty(team.TeamID))
                {
                    // The new team key is stored twice: AES v1 under the session data key, and AES
                    // v2 under the bridge tree key.
                    team.TeamID = CryptoUtils.GenerateUid();
                    var teamKey = CryptoUtils.GenerateEncryptionKey();
                    team.Queued = false;
                    var addTeamRq = new TeamAddCommand
                    {
                        Command = "team_add",
                        TeamUid = team.TeamID,
                        TeamName = team.Name,
                        RestrictEdit = false,
                        RestrictShare = false,
                        RestrictView = false,
                        NodeId = bridgeEndpoint.NodeId,
                        TeamKey = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptAesV1(teamKey, bridgeEndpoint.Auth.AuthContext.DataKey)),
                        ManageOnly = true,
                        EncryptedTeamKey = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptAesV2(teamKey, _brgSettings.TreeKey)),
                    };
                    // An EC key pair is always generated, and its private key is encrypted with
                    // the team key (AES v2).
                    CryptoUtils.GenerateEcKey(out var ecPrivateKey, out var ecPublicKey);
                    addTeamRq.EccPublicKey = CryptoUtils.Base64UrlEncode(CryptoUtils.UnloadEcPublicKey(ecPublicKey));
                    var encryptedEcPrivateKey = CryptoUtils.EncryptAesV2(CryptoUtils.UnloadEcPrivateKey(ecPrivateKey), teamKey);
                    addTeamRq.EccPrivateKey = CryptoUtils.Base64UrlEncode(encryptedEcPrivateKey);

                    // An RSA pair is added only when the session does not forbid key type 2. Its
                    // private key is encrypted with the team key using AES v1.
                    if (!bridgeEndpoint.Auth.AuthContext.ForbidKeyType2)
                    {
                        CryptoUtils.GenerateRsaKey(out var rsaPrivateKey, out var rsaPublicKey);
                        addTeamRq.RsaPublicKey = CryptoUtils.Base64UrlEncode(CryptoUtils.UnloadRsaPublicKey(rsaPublicKey));
                        var encryptedRsaPrivateKey = CryptoUtils.EncryptAesV1(CryptoUtils.UnloadRsaPrivateKey(rsaPrivateKey), teamKey);
                        addTeamRq.RsaPrivateKey = CryptoUtils.Base64UrlEncode(encryptedRsaPrivateKey);
                    }

                    commands.Add(addTeamRq);
                    addedTeams++;
                }
                else
                {
                    // A queued team is re-queued only when its name, ADGUID or DNPath differs.
                    // These checks are ordinal and case-sensitive, unlike the case-insensitive
                    // matching.
                    if (keeperQueuedTeams.TryGetValue(team.TeamID, out var kqt))
                    {
                        if (string.CompareOrdinal(team.Name, kqt.Name) != 0
                            || string.CompareOrdinal(team.ADGUID, kqt.ADGUID) != 0
                            || string.CompareOrdinal(team.DNPath, kqt.DNPath) != 0)
                        {
                            // Called just before team.EncryptedData is read into the command,
                            // using the endpoint's tree key.
                            team.GetObjectEncryptedData(bridgeEndpoint.TreeKey);
                            commands.Add(new TeamQueueCommand
                            {
                                Command = "team_queue",
                                TeamUid = team.TeamID,
                                TeamName = team.Name,
                                EncryptedData = team.EncryptedData,
                            });
                            updatedQueuedTeams++;
                        }
                    }
                    else if (keeperTeams.TryGetValue(team.TeamID, out var kt))
                    {
                        // For active teams only the name is compared. The node and restriction
                        // flags are copied from the existing team, so an update keeps them
                        // unchanged.
                        if (string.CompareOrdinal(team.Name, kt.Name) != 0)
                        {
                            commands.Add(new TeamUpdateCommand
                            {
                                Command = "team_update",
                                TeamUid = team.TeamID,
                                TeamName = team.Name,
                                NodeId = kt.NodeId,
                                RestrictEdit = kt.RestrictEdit,
                                RestrictShare = kt.RestrictSharing,
                                RestrictView = kt.RestrictView,
                            });
                            updatedTeams++;
                        }
                    }
                }   
            }

            if (commands.Count > 0)
            {
                if (addedQueuedTeams > 0) WriteLog($"{addedQueuedTeams} Queued Team(s) to Add.", "", EventLogEntryType.Information, true);
                if (addedTeams > 0) WriteLog($"{addedTeams} Team(s) to Add.", "", EventLogEntryType.Information, true);
                if (updatedQueuedTeams > 0) WriteLog($"{updatedQueuedTeams} Queued Team(s) to Update.", "", EventLogEntryType.Information, true);
                if (updatedTeams > 0) WriteLog($"{updatedTeams} Team(s) to Update.", "", EventLogEntryType.Information, true);

                // All commands go out as one batch, with progress reported through
                // ReportExecuteProgress.
                var rs = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
                if (rs.IsSuccess)
                {
                    // Results are matched to commands by index, so Results[i] belongs to
                    // commands[i].
                    for (var i = 0; i < rs.Results.Count; i++)
                    {
                        if (rs.Results[i].IsSuccess) continue;

                        if (commands[i] is TeamCommand tc)
                        {
                            // The failed command's uid is mapped back to its directory team so the
                            // caller gets an ADGUID.
                            var team = adTeams.Values.FirstOrDefault(x => string.CompareOrdinal(tc.TeamUid, x.TeamID) == 0);
                            if (team != null)
                            {
                                failedTeamGuids.Add(team.ADGUID);
                                WriteLog($"Add/Update Team \"{team.ADGUID}\" Error ({rs.Results[i].resultCode}): {rs.Results[i].message}.", "", EventLogEntryType.Warning);
                            }
                        }
                    }

                    // Fewer results than commands means the batch stopped early. Commands without
                    // a result are not added to failedTeamGuids.
                    if (rs.Results.Count < commands.Count)
                    {
                        WriteLog("Team sync was canceled. Please fix errors and run sync again.", "", EventLogEntryType.Warning);
                    }
                }
                else
                {
                    // When the whole request fails, no GUIDs are added, so the returned list is
                    // empty.
                    WriteLog("Team Sync Failed (" + rs.resultCode + "): " + rs.message, "", EventLogEntryType.Error);
                }
            }
            return failedTeamGuids;
        }
    }
}
