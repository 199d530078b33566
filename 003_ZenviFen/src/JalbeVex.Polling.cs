/*
 * Runs one polling cycle that mirrors directory nodes, roles, teams and users into the Keeper
 * enterprise through a bridge endpoint, and reports progress as a percentage with each stage.
 * Before any work it checks directory authorization, configured domains, a registered bridge with
 * a transmission key, and a working endpoint, returning early if any is missing. Each kind of
 * entity is queried from the directory and then synced, and the sets of items that failed to sync
 * are carried forward to limit the membership and deletion stages. Enterprise data is fetched
 * again between stages so later steps see earlier changes, and the local SQLite mappings are
 * updated after the deletes. The same class also holds WriteLog, which can turn some failure codes
 * into notifications, unregistering the bridge, or exceptions that end a cycle, plus the settings
 * and credential entry points.
 */
using Google.Protobuf;
using BrivaLin;
using BrivaLin.Service;
using BrivaLin.Data;
using ZenviFen.DataAccess;
using ZenviFen.KeeperApi;
using KeeperSecurity.Authentication.Async;
using KeeperSecurity.Authentication.Sync;
using KeeperSecurity.Enterprise;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Pkcs;

// ReSharper disable once CheckNamespace
namespace ZenviFen
{
    public partial class JalbeVex : ServiceBase, IKeeperServiceV1
    {
        /// <summary>
        /// Receives its argument as an object; a bool true enables the zero-result override for
        /// teams and users. Any early return, and any exception, still passes through the finally
        /// block, which disposes the endpoint, sends status and raises ThreadDone.
        /// </summary>
        internal async void ServicePollingThread(Object data)
        {
            // Stops the polling timer before the cycle starts, and sets _polling so
            // SetBridgeSettings answers "InProgress" instead of changing settings while this
            // method is running.
            _pollingTimer.Stop();
            _polling = true;

            // Defaults to false, so a missing or non-bool argument leaves the zero-result
            // safeguards for teams and users switched on; it is only logged as a warning and the
            // cycle continues.
            var zeroOverride = false;
            if (data is bool zeroChk)
            {
                zeroOverride = zeroChk;
            }
            else
            {
                WriteLog("Invalid parameter is passed to sync method", "", EventLogEntryType.Warning, true);
            }

            WriteLog(
                    "Polling thread started...",
                    "",
                    EventLogEntryType.Information, true);

            ZenviFen.KeeperApi.BridgeEndpoint endpoint = null;
            try
            {
                // Returns before the endpoint exists, so the finally block's null-conditional
                // Dispose does nothing on this path.
                if (!AuthorizeADPrinciple())
                {
                    WriteLog(
                        "AD Authorization failed, can not query tree.",
                        "local_failure",
                        EventLogEntryType.Information, true);

                    return;
                }
                //first check if there are domain entries
                if (_svcSettings.Domains.Count == 0)
                {
                    WriteLog("Polling cycle requires configured domains before polling can run.  Configure one or more domains for use.", string.Empty, EventLogEntryType.Information);
                    return;
                }

                //check to see if the bridge is registered before proceeding
                if (_brgSettings?.Bridge == null || _brgSettings.Bridge.BridgeId <= 0 || _brgSettings.TransmissionKey == null || _brgSettings.TransmissionKey.Length == 0)
                {
                    WriteLog("Bridge is not registered.  Ending polling cycle.", "local_failure", EventLogEntryType.Error);
                    return;
                }

                //Setup BridgeEndpoint

                endpoint = await GetBridgeEndpoint();
                if (endpoint == null)
                {
                    WriteLog(
                        "Connection failed. Please re-register the bridge.",
                        "local_failure",
                        EventLogEntryType.Error);
                    return;
                }

                // The connection is opened here because the sync and mapping steps read and write
                // the local store through DbConnection; it is closed again at the end of the try
                // block.
                if (DbConnection.State == ConnectionState.Closed)
                {
                    DbConnection.Open();
                }

                SendPollingStatus(5, "Syncing Data with Keeper...");

                WriteLog(
                        "Syncing data with Keeper...",
                        string.Empty,
                        EventLogEntryType.Information,
                        true);

                // Loads the current Keeper state into the endpoint's collections (Nodes, Roles,
                // Teams, Users and the rest), which the sync steps below compare against the
                // directory results.
                await endpoint.GetEnterpriseData();

                WriteLog(
                        "Sync data received from Keeper...",
                        string.Empty,
                        EventLogEntryType.Information,
                        true);

                StorageManager.WriteBridgeSettings(_brgSettings, DbConnection, out _);

                WriteLog(
                        "Querying nodes from Directory...",
                        string.Empty,
                        EventLogEntryType.Information,
                        true);
                // A failed query is logged with "ad_query_failure", and WriteLog throws for that
                // code, so control leaves through the catch block rather than the return that
                // follows. The same holds for the role, team and user queries below.
                var nodeResult = SettingsQueryExtensions.QueryADTree(_svcSettings);
                if (!nodeResult.Success)
                {
                    WriteLog(
                        "AD Node Query Failed: " + nodeResult.Message,
                        "ad_query_failure",
                        EventLogEntryType.Error);
                    return;
                }

                var adTreeNodes = nodeResult.ResultList.Cast<TreeNode>().ToList();
                WriteLog(
                        $"{adTreeNodes.Count} Node(s) fetched from Directory.",
                        string.Empty,
                        EventLogEntryType.Information,
                        true);
                SendPollingStatus(10, "Processing Nodes...");

                //sync nodes from adTreeName to KnownNodes
                var failedNodes = new HashSet<string>(await SyncNodes(adTreeNodes, endpoint.Nodes, endpoint));

                if (failedNodes.Count > 0)
                {
                    WriteLog($"Node Sync Failure: {failedNodes.Count} node(s) are skipped...", "", EventLogEntryType.Warning);
                }

                // Maps each node's AD GUID to its Keeper node id, keeping only nodes with a
                // positive KSID after the node sync. For example, nodes A (KSID 12) and B (KSID 0)
                // give the single entry A→12. A repeated GUID keeps the last value, because the
                // indexer overwrites.
                var nodeLookup = new Dictionary<string, long>();
                foreach (var node in adTreeNodes)
                {
                    if (node.KSID > 0)
                    {
                        nodeLookup[node.ADGUID] = node.KSID;
                    }
                }

                // Management roles are built from the managed nodes and roles loaded at the first
                // fetch; they are rebuilt after the next fetch so role membership sees roles
                // created in between.
                SendPollingStatus(20, "Processing Roles...");

                //sync adTreeRoles to KnownRoles
                var managementRoles = endpoint.ManagedNodes.BuildManagementRoles(endpoint.Roles);

                var roleResult = SettingsQueryExtensions.LDAPRoleQuery(_svcSettings, adTreeNodes);
                if (!roleResult.Success)
                {
                    WriteLog(
                        "AD Role Query Failed: " + roleResult.Message,
                        "ad_query_failure",
                        EventLogEntryType.Error);
                    return;
                }
                var adRoles = roleResult.ResultList.Cast<KSRole>().ToList();
                WriteLog(
                        $"{adRoles.Count} Role(s) fetched from Directory.",
                        string.Empty,
                        EventLogEntryType.Information,
                        true);

                // The role sync gets nodeLookup to resolve which Keeper node a directory role
                // belongs to, and the management roles built just above.
                var failedRoles = new HashSet<string>(await SyncRoles(adRoles, endpoint.Roles, nodeLookup, managementRoles, endpoint));
                if (failedRoles.Count > 0)
                {
                    WriteLog($"Role Sync Failure: {failedRoles.Count} role(s) are skipped...", "", EventLogEntryType.Warning);
                }

                SendPollingStatus(30, "Processing Teams...");

                //sync adTreeTeams to KnownTeams
                var teamResult = SettingsQueryExtensions.LDAPTeamQuery(_svcSettings, adTreeNodes);
                if (!teamResult.Success)
                {
                    WriteLog(
                        "AD Role Query Failed: " + teamResult.Message,
                        "ad_query_failure",
                        EventLogEntryType.Error);
                    return;
                }
                var adTeams = teamResult.ResultList.Cast<KSTeam>().ToList();
                WriteLog(
                        $"{adTeams.Count} Team(s) fetched from Directory.",
                        string.Empty,
                        EventLogEntryType.Information,
                        true);

                var failedTeams = new HashSet<string>(await SyncTeams(adTeams, endpoint.Teams, endpoint.QueuedTeams, endpoint));

                if (failedTeams.Count > 0)
                {
                    WriteLog($"Team Sync Failure: {failedTeams.Count} team(s) are skipped...", "", EventLogEntryType.Warning);
                }

                // Safeguard for an empty directory result while Keeper still has teams. Without
                // the override, every stored team mapping with a non-empty AD GUID is added to
                // failedTeams, and that set is then passed to SyncTeamMembership, SyncDeleteTeams
                // and UpdateTeamMappings. With the override, nothing is added.
                if (adTeams.Count == 0 && endpoint.TeamCount > 0)
                {
                    if (zeroOverride)
                    {
                        WriteLog("Delete All Team Override is Enabled. Teams will be deleted.", string.Empty, EventLogEntryType.Warning, false);
                    }
                    else
                    {
                        //get team guids
                        foreach (var link in StorageManager.GetTeamMapping(DbConnection))
                        {
                            if (!string.IsNullOrEmpty(link.AdGuid))
                            {
                                failedTeams.Add(link.AdGuid);
                            }
                        }

                        WriteLog("Delete All Users Override is Disabled. Teams will not be deleted.", string.Empty, EventLogEntryType.Warning, false);
                    }
                }

                SendPollingStatus(40, "Processing Users...");

                //sync adTreeUsers to KnownUsers
                var userResult = SettingsQueryExtensions.LDAPUserQuery(_svcSettings, adTreeNodes, adRoles, adTeams);
                if (!userResult.Success)
                {
                    WriteLog(
                        "AD User Query Failed: " + userResult.Message,
                        "ad_query_failure",
                        EventLogEntryType.Error);
                    return;
                }
                var adUsers = userResult.ResultList.Cast<KSUser>().ToList();
                WriteLog(
                        $"{adUsers.Count} User(s) fetched from Directory.",
                        string.Empty,
                        EventLogEntryType.Information,
                        true);

                var failedUsers = new HashSet<string>(await SyncUsers(adUsers, nodeLookup, endpoint));

                if (failedUsers.Count > 0)
                {
                    WriteLog($"User Sync Failure: {failedUsers.Count} user(s) are skipped...", "", EventLogEntryType.Warning);
                }

                // Stays true unless the directory returns zero users while Keeper has some and the
                // override is off. In that case, with 40 Keeper users, all 40 AD GUIDs join
                // failedUsers and SyncDeleteUsers receives false.
                var lockActiveUsers = true;
                if (adUsers.Count == 0 && endpoint.UserCount > 0)
                {
                    if (zeroOverride)
                    {
                        WriteLog("Delete All Users Override is Enabled. Active users will be locked.", string.Empty, EventLogEntryType.Warning, false);

                    }
                    else
                    {
                        lockActiveUsers = false;

                        failedUsers.UnionWith(endpoint.Users.Select(x => x.ADGUID));
                        WriteLog("Delete All Users Override is Disabled. Active users will not be locked.", string.Empty, EventLogEntryType.Warning, false);

                    }
                }

                SendPollingStatus(50, "Get Data from Keeper ...");

                // Fetched again so the membership stages work from the Keeper state produced by
                // the node, role, team and user syncs above.
                await endpoint.GetEnterpriseData();

                SendPollingStatus(55, "Processing Role Membership ...");

                managementRoles = endpoint.ManagedNodes.BuildManagementRoles(endpoint.Roles);

                // Materialized with ToArray so that the count check and AddAdminRoleMembership
                // work on the same single result of SyncRoleMembership.
                var addAdminMembership = (await SyncRoleMembership(
                    adRoles,
                    adUsers,
                    managementRoles,
                    failedRoles,
                    failedUsers,
                    endpoint.Users,
                    endpoint.Roles,
                    endpoint.RoleUsers,
                    endpoint)).ToArray();

                //must add a manager users to admin role
                if (addAdminMembership.Length > 0)
                {
                    // Uses the role keys from the latest fetch and the bridge's tree key together
                    // with the endpoint's auth to add these users to the admin roles.
                    await AddAdminRoleMembership(
                            addAdminMembership,
                            endpoint.Users,
                            endpoint.RoleKeys,
                            endpoint.RoleKeys2,
                            _brgSettings.TreeKey,
                            endpoint.Auth);
                }

                SendPollingStatus(60, "Processing Team Membership ...");

                await SyncTeamMembership(
                    adTeams,
                    adUsers,
                    failedTeams,
                    failedUsers,
                    endpoint.Users,
                    endpoint.Teams,
                    endpoint.QueuedTeams,
                    endpoint.TeamUsers,
                    endpoint.QueuedTeamUsers,
                    endpoint);

                //delete ks users if necessary
                SendPollingStatus(65, "Deleting Users ...");
                // Holds the enterprise user ids removed in this cycle; the node deletion stage
                // uses it to decide which nodes still hold users.
                var deletedUsers = new HashSet<long>(await SyncDeleteUsers(adUsers, lockActiveUsers, endpoint));

                //delete ks roles if necessary (account roles too)
                SendPollingStatus(70, "Deleting Roles ...");
                // The roleMapping query is lazy and is evaluated when UpdateRoleMappings
                // enumerates it, after deletedRoles is filled. It keeps only roles that have a
                // Keeper id and were not deleted.
                var deletedRoles = new HashSet<long>(await SyncDeleteRoles(adRoles, endpoint.Roles, endpoint));
                var roleMapping = from x in adRoles
                                  where x.KSID > 0 && deletedRoles.Contains(x.KSID) == false
                                  select new GuidIdLink(x.ADGUID, x.KSID);

                StorageManager.UpdateRoleMappings(DbConnection, roleMapping);

                //delete ks teams if necessary
                SendPollingStatus(80, "Deleting Teams ...");
                // failedTeams is passed both to the delete and to the mapping update, so teams
                // held back by the zero-team safeguard go through the same path as teams that
                // failed to sync.
                var deletedTeams = new HashSet<string>(await SyncDeleteTeams(adTeams, failedTeams, endpoint.Teams, endpoint.QueuedTeams, endpoint));
                var teamMapping = from x in adTeams
                                  where string.IsNullOrEmpty(x.TeamID) == false && deletedTeams.Contains(x.TeamID) == false
                                  select new GuidUidLink(x.ADGUID, x.TeamID);
                StorageManager.UpdateTeamMappings(DbConnection, teamMapping, failedTeams);

                //delete ks nodes (if necessary)
                SendPollingStatus(90, "Deleting Nodes ...");

                // Collects every node that still holds a user, role or team that was not deleted
                // in this cycle. The collections come from the fetch made before the deletes, so
                // deleted items are filtered out by id. Example: user 7 on node 100 is deleted but
                // role 9 on node 100 is kept, so node 100 is still skipped.
                var nodesToSkip = new HashSet<long>();
                nodesToSkip.UnionWith(endpoint.Users.Where(x => deletedUsers.Contains(x.EnterpriseUserId) == false).Select(x => x.NodeId));
                nodesToSkip.UnionWith(endpoint.Roles.Where(x => deletedRoles.Contains(x.RoleId) == false).Select(x => x.NodeId));
                nodesToSkip.UnionWith(endpoint.Teams.Where(x => deletedTeams.Contains(x.TeamUid) == false).Select(x => x.NodeId));

                var deletedNodes = new HashSet<long>(await SyncDeleteNodes(adTreeNodes, endpoint.Nodes, nodesToSkip, endpoint));
                // Evaluated lazily like roleMapping; nodes that have a Keeper id and survived
                // SyncDeleteNodes stay mapped.
                var nodeMapping = from x in adTreeNodes
                                  where x.KSID > 0 && deletedNodes.Contains(x.KSID) == false
                                  select new GuidIdLink(x.ADGUID, x.KSID);
                StorageManager.UpdateNodeMappings(DbConnection, nodeMapping);

                //Approve Teams and Team users
                SendPollingStatus(95, "Approve Pending Teams and Team Users...");

                WriteLog(
                        "Approve pending teams and team users...",
                        string.Empty,
                        EventLogEntryType.Information,
                        true);

                // Fetched a third time so the approval steps see the queued teams and queued team
                // users as they are after the deletes.
                await endpoint.GetEnterpriseData();

                await ApproveQueuedTeams(endpoint.QueuedTeams, endpoint.Auth);
                await ApproveTeamsUsers(endpoint.Users, endpoint.Teams, endpoint.QueuedTeamUsers, endpoint);

                SendPollingStatus(100, "Polling completed...");

                WriteLog(
                    "Completed polling thread...",
                    string.Empty,
                    EventLogEntryType.Information);

                //reload the KeeperStatusInfo
                await ReloadKeeperStatistics(endpoint);

                StoreAllocatedIds();

                // ClearAllPools also releases pooled SQLite connections, not only this one, so the
                // database file is not held between cycles.
                if (DbConnection.State == ConnectionState.Open)
                {
                    DbConnection.Close();
                    SQLiteConnection.ClearAllPools();
                }
            }
            catch (Exception ex)
            {
                // Also reached when WriteLog throws for "ad_query_failure" or
                // "exceeded_license_seats". The "local_failure" code used here matches none of
                // WriteLog's branches, so this call does not throw again.
                WriteLog($"Error processing enterprise tree: {ex.Message}. Cannot continue publish cycle.", "local_failure", EventLogEntryType.Error);
            }
            finally
            {
                endpoint?.Dispose();
                SendStatus();
                // ThreadDone is raised on a thread-pool task with _pollingThread as sender, so its
                // handlers do not run inside this call's finally block.
                Task.Run(() =>
                {
                    ThreadDone?.Invoke(_pollingThread, null);
                });
            }
        }

        /// <summary>
        /// Fetches the enterprise data again and recomputes counts. Building the dictionary with
        /// Add throws if two users share an EnterpriseUserId. _kpUserCount counts all users,
        /// including inactive and locked ones.
        /// </summary>
        private async Task ReloadKeeperStatistics(BridgeEndpoint endpoint)
        {
            await endpoint.GetEnterpriseData();

            var userLookup = new Dictionary<long, bool>();
            foreach (var user in endpoint.Users)
            {
                // A user counts as active only when the status is exactly "active" and Lock is 0;
                // only these users are counted among pending team users.
                userLookup.Add(user.EnterpriseUserId, user.Status == "active" && user.Lock == 0);
            }

            _kpUserCount = userLookup.Count;

            var queuedTeamCount = endpoint.QueuedTeamCount;
            var queuedActiveUsersInActiveTeams = 0;

            //queued teams only have active users possibly delete

            var teamUIDs = new HashSet<string>(endpoint.QueuedTeams.Select(x => x.TeamUid));
            // Keeps queued team-user entries whose team is not itself queued. Users in a queued
            // team are already covered by the team count.
            var qtu = endpoint.QueuedTeamUsers.Where(x => teamUIDs.Contains(x.TeamUid) == false).ToArray();
            var userIds = new HashSet<long>();
            userIds.UnionWith(userLookup.Where(x => x.Value).Select(x => x.Key));

            // Counts per entry, so a user queued in two teams counts twice. Example: queued team
            // T1; entries T1 [1,2] and T2 [2,3]; active users 2 and 3; only T2 is kept, which
            // gives 2.
            queuedActiveUsersInActiveTeams = qtu.SelectMany(x => x.Users).Count(x => userIds.Contains(x));

            // With one queued team and the count of 2 above, the description becomes "1 Team(s)
            // require approval.   2 Team User(s) require approval.". When both counts are zero, a
            // "RemoveTeamNotification" refresh is sent instead.
            if (queuedActiveUsersInActiveTeams > 0 || queuedTeamCount > 0)
            {
                //Send UI message to handler tell status has changed
                var teamNotification = new Notification()
                {
                    Title = "Team Approvals",
                    Type = NotificationTypes.APPROVAL,
                    DateTimeStamp = DateTime.Now
                };

                var desc = string.Empty;


                if (queuedTeamCount > 0)
                {
                    desc += $"{queuedTeamCount} Team(s) require approval.";
                }

                if (queuedActiveUsersInActiveTeams > 0)
                {
                    if (!string.IsNullOrEmpty(desc))
                    {
                        desc += "   ";
                    }
                    desc += $"{queuedActiveUsersInActiveTeams} Team User(s) require approval.";
                }

                teamNotification.Description = desc;
                KeeperService.SendRefresh(RefreshType.REFRESH_NOTIFICATIONS, teamNotification);
            }
            else
            {
                KeeperService.SendRefresh(RefreshType.REFRESH_NOTIFICATIONS, null, "RemoveTeamNotification");
            }
        }

        /// <summary>
        /// Passes false for notificationMessage, so the message is always written to the event log
        /// and sent to the UI log.
        /// </summary>
        internal void WriteLog(string message, string failureCode, EventLogEntryType type)
        {
            WriteLog(message, failureCode, type, false);
        }

        /// <summary>
        /// Maps the entry type to a severity; any type other than Information, Warning or Error
        /// becomes Debug. failureCode must not be null, because Trim is called on it. Messages
        /// flagged as notification messages are written only when the Debug setting is on. Failure
        /// codes are handled even when nothing is written.
        /// </summary>
        internal void WriteLog(string message, string failureCode, EventLogEntryType type, bool notificationMessage)
        {
            var severity = SeverityLevel.Information;
            if (type == EventLogEntryType.Information)
                severity = SeverityLevel.Information;
            else if (type == EventLogEntryType.Warning)
                severity = SeverityLevel.Warning;
            else if (type == EventLogEntryType.Error)
                severity = SeverityLevel.Error;
            else
                severity = SeverityLevel.Debug;

            var writeLog = false;
            if (notificationMessage)
            {
                if (_svcSettings.Debug)
                {
                    writeLog = true;
                }
            }
            else
            {
                writeLog = true;
            }

            if (writeLog)
            {
                // A failed event-log write is only traced, so SendLog still receives the message.
                try
                {
                    _eventLog.WriteEntry(message, type, 0);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                KeeperService.SendLog(severity, message);
            }


            // An empty or whitespace code does nothing. Unknown codes such as "local_failure" are
            // only logged. "invalid_bridge" and "groups.key_type_invalid" unregister the bridge
            // before notifying.
            if (failureCode.Trim() != string.Empty)
            {
                if (failureCode == "invalid_client_version")
                {
                    SendGeneralNotification("Upgrade NorraRa", message);
                }
                else if (failureCode == "invalid_bridge")
                {
                    UnregisterBridge(message);
                    SendGeneralNotification("Bridge not Registered.", message);
                }
                else if (failureCode == "groups.key_type_invalid")
                {
                    UnregisterBridge(message);
                    SendGeneralNotification("Bridge Registration not Valid.", message);
                }
                else if (failureCode == "exceeded_license_seats")
                {
                    // Throws after sending the license notification, so a caller such as the
                    // polling cycle stops at this point and ends up in its catch block.
                    SendLicenseNotification("Exceeded License Seats", message);
                    throw new Exception("exceeded_license_seats");
                }
                else if (failureCode == "upgrade_available")
                {
                    SendUpgradeNotification("New Version Available", message);
                }
                else if (failureCode == "ad_query_failure")
                {
                    // Re-runs directory authorization and sends status before notifying, then
                    // throws with the message as the inner exception, which ends the polling cycle
                    // that logged it.
                    AuthorizeADPrinciple();
                    SendStatus();
                    SendGeneralNotification("AD Query Failed", message);
                    var inner = new Exception(message);
                    throw new Exception("ad_query_failure", inner);
                }
            }
        }

        public void OpenSession()
        {
        }

        public void CloseSession()
        {
        }

        /// <summary>
        /// Ignored while a poll is running, which is signalled by _polling. ebs.Bridge must not be
        /// null, because its fields are copied into a new BridgeSeat.
        /// </summary>
        public void SetBridgeSettings(EntBridgeSettings ebs)
        {
            if (!_polling)
            {
                var brgSettings = new BridgeSettings()
                {
                    TreeKey = ebs.TreeKey,
                    TransmissionKey = ebs.TransmissionKey,
                    Bridge = new BridgeSeat()
                    {
                        BridgeId = ebs.Bridge.BridgeId,
                        NodeId = ebs.Bridge.NodeId,
                        EnterpriseName = ebs.Bridge.EnterpriseName,
                        AdminAccountName = ebs.Bridge.AdminAccountName,
                        NodeName = ebs.Bridge.NodeName,
                        KeeperHost = ebs.Bridge.KeeperHost
                    }
                };


                // The in-memory settings are replaced only after they are stored successfully;
                // otherwise the storage error is sent back with "SetFailed".
                if (StorageManager.WriteBridgeSettings(brgSettings, DbConnection, out var errorMessage))
                {
                    _brgSettings = brgSettings;
                    KeeperService.SendRefresh(RefreshType.REFRESH_TREEKEY, null, "SetSuccessful");

                    // Runs in the background. The service is marked offline until a new endpoint
                    // is obtained and the statistics are reloaded. If no endpoint is returned, the
                    // flag stays true. Errors are logged without any special failure code, and
                    // status is sent in every case.
                    Task.Run(async () =>
                    {
                        try
                        {
                            KEEPEROFFLINE = true;
                            using var endpoint = await GetBridgeEndpoint();

                            if (endpoint != null)
                            {
                                await ReloadKeeperStatistics(endpoint);
                                KEEPEROFFLINE = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog("Keeper connection after the bridge settings failed: " + ex.Message, "local_failure", EventLogEntryType.Error);
                        }
                        finally
                        {
                            SendStatus();
                        }
                    });
                }
                else
                {
                    KeeperService.SendRefresh(RefreshType.REFRESH_TREEKEY, errorMessage, "SetFailed");
                }
            }
            else
            {
                //service is busy processing
                KeeperService.SendRefresh(RefreshType.REFRESH_STATUS, null, "InProgress");
            }
        }

        /// <summary>
        /// Returns an empty EntBridgeSettings when nothing is registered. Otherwise it copies the
        /// stored values field by field and assumes _brgSettings.Bridge is not null.
        /// </summary>
        public EntBridgeSettings GetBridgeSettings()
        {
            var returnSettings = new EntBridgeSettings();
            if (null == _brgSettings) return returnSettings;

            returnSettings.TreeKey = _brgSettings.TreeKey;
            returnSettings.TransmissionKey = _brgSettings.TransmissionKey;
            returnSettings.Bridge = new EntBridgeSeat()
            {
                BridgeId = _brgSettings.Bridge.BridgeId,
                NodeId = _brgSettings.Bridge.NodeId,
                EnterpriseName = _brgSettings.Bridge.EnterpriseName,
                AdminAccountName = _brgSettings.Bridge.AdminAccountName,
                NodeName = _brgSettings.Bridge.NodeName,
                KeeperHost = _brgSettings.Bridge.KeeperHost
            };

            return returnSettings;
        }

        /// <summary>
        /// A storage failure is logged as a warning only when an error message comes back. No
        /// failure code is passed, so WriteLog never throws here.
        /// </summary>
        public void SetAdminCredential(KeeperAdminLoginInfo loginInfo)
        {
            if (!StorageManager.WriteAdminLoginInfo(loginInfo, DbConnection, out var errorMessage))
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    WriteLog("Store Login Info Failure: " + errorMessage, "", EventLogEntryType.Warning);
                }
            }
        }

        /// <summary>
        /// Stores the proxy endpoint and credentials through StorageManager. On failure, a warning
        /// is logged only when an error message comes back, and no failure code is passed.
        /// </summary>
        public void SetProxyCredentials(string endpoint, string username, string password)
        {
            if (!StorageManager.WriteProxyCredentials(endpoint, username, password, DbConnection, out var errorMessage))
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    WriteLog("Delete Proxy Credentials Failure: " + errorMessage, "", EventLogEntryType.Warning);
                }
            }
        }

        /// <summary>
        /// Failures are logged the same way as in SetProxyCredentials: a warning only when there is
        /// an error message, and without a failure code.
        /// </summary>
        public void DeleteProxyCredentials()
        {
            if (!StorageManager.DeleteProxyCredentials(DbConnection, out var errorMessage))
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    WriteLog("Delete Proxy Credentials Failure: " + errorMessage, "", EventLogEntryType.Warning);
                }
            }
        }

        /// <summary>
        /// Builds the settings from _svcSettings and adds the service's IP address, which the
        /// stored settings themselves do not hold.
        /// </summary>
        public EnterpriseSettings GetEnterpriseSettings()
        {
            return new EnterpriseSettings(_svcSettings)
            {
                ServiceIPAddress = ServiceIpAddress
            };
        }

        public void RequestTeamInfo()
        {
        }
    }
}
