/*
 * Works out which Keeper enterprise users no longer appear in the directory and locks or deletes
 * them in one batch of commands. It also opens an authenticated Keeper session for the bridge,
 * switching to a managed company when one is configured. SyncDeleteUsers compares the bridge
 * endpoint's user list with the directory users' KSID values. It queues lock, move and delete
 * commands and returns the ids whose commands all succeeded. GetKeeperEndpoint reads stored login
 * and proxy settings, logs in, and saves any changed resumption code. The two membership structs
 * each order values by an id and then by user id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using BrivaLin;
using BrivaLin.Api;
using BrivaLin.Data;
using ZenviFen.DataAccess;
using ZenviFen.KeeperApi;
using KeeperDirectoryServices.DataAccess;
using KeeperSecurity.Authentication;
using KeeperSecurity.Authentication.Sync;
using KeeperSecurity.Configuration;
using KeeperSecurity.Enterprise;

namespace ZenviFen
{
    public partial class JalbeVex: ServiceBase, IKeeperServiceV1
    {
        /// <summary>
        /// Acts as its own comparer, ordering first by RoleId and then by UserId, so sorted
        /// memberships group by role.
        /// </summary>
        internal struct RoleMembership : IComparer<RoleMembership>
        {
            public RoleMembership(long roleId, long userId)
            {
                RoleId = roleId;
                UserId = userId;
            }

            public long RoleId { get; }
            public long UserId { get; }

            public int Compare(RoleMembership x, RoleMembership y)
            {
                var cmp = x.RoleId.CompareTo(y.RoleId);
                if (cmp == 0)
                {
                    cmp = x.UserId.CompareTo(y.UserId);
                }

                return cmp;
            }
        }
		/// <summary>
		/// Compares TeamUid with ordinal comparison, so the order is case-sensitive and independent
		/// of culture; ties are broken by UserId.
		/// </summary>
		internal struct TeamMembership : IComparer<TeamMembership>
        {
            public TeamMembership(string teamUid, long userId)
            {
                TeamUid = teamUid;
                UserId = userId;
            }

            public string TeamUid { get; }
            public long UserId { get; }

            public int Compare(TeamMembership x, TeamMembership y)
            {
                var cmp = string.CompareOrdinal(x.TeamUid, y.TeamUid);
                if (cmp == 0)
                {
                    cmp = x.UserId.CompareTo(y.UserId);
                }

                return cmp;
            }
        }
        /// <summary>
        /// Returns the ids of Keeper users that were queued for locking or deletion and whose
        /// commands did not fail; it returns an empty sequence when nothing is to be done or the
        /// whole batch fails.
        /// </summary>
        internal async Task<IEnumerable<long>> SyncDeleteUsers(IEnumerable<KSUser> ad, bool lockActiveUsers, BridgeEndpoint bridgeEndpoint)
        {
            var keeperUsers = new Dictionary<long, KeeperUser>();
            foreach (var ku in bridgeEndpoint.Users)
            {
                // Indexing by EnterpriseUserId lets later lookups go from a removed id back to its
                // Keeper record; a repeated id keeps the last entry.
                keeperUsers[ku.EnterpriseUserId] = ku;
            }

			// find users removed
            ISet<long> userIds = new HashSet<long>();
            userIds.UnionWith(keeperUsers.Keys);
            // Directory users with KSID 0 or below are not linked, so they never protect a Keeper
            // user. Example: Keeper ids {1,2,3} and directory KSIDs {2,-1} leave {1,3} as removed.
            userIds.ExceptWith(ad.Where(x => x.KSID > 0).Select(x => x.KSID));
            if (userIds.Count == 0)
            {
                return Enumerable.Empty<long>();
            }

			// add commands
            var lockedUsers = new HashSet<long>();
            var commands = new List<IExecuteSubCommand>();
            foreach (var userId in userIds)
            {
                if (!keeperUsers.TryGetValue(userId, out var user)) continue;
                if (user.Status == "active")
                {
                    // Active users are only locked when lockActiveUsers is set, and users already
                    // locked (Lock not 0) are skipped, so a repeated run queues nothing new for
                    // them.
                    if (!lockActiveUsers) continue;
                    if(user.Lock != 0) continue;
                    commands.Add(new EnterpriseUserLockCommand
                    {
                        Command = "enterprise_user_lock",
                        EnterpriseUserId = user.EnterpriseUserId,
                        Lock = "locked",
                    });
					// move the locked user to the bridge node
                    if (user.NodeId != bridgeEndpoint.NodeId)
                    {
                        // The update reuses the user's current encrypted data, key type and
                        // username, so only the node changes.
                        commands.Add(new EnterpriseUserAddUpdateCommand
                        {
                            Command = "enterprise_user_update",
                            EnterpriseUserId = user.EnterpriseUserId,
                            NodeId = bridgeEndpoint.NodeId,
                            EncryptedData = user.EncryptedData,
                            KeyType = user.KeyType,
                            EnterpriseUserUsername = user.Username,
                        });
                    }
                    lockedUsers.Add(user.EnterpriseUserId);
                }
                else
                {
					// invited user: delete account
                    commands.Add(new EnterpriseUserLockCommand
                    {
                        Command = "enterprise_user_lock",
                        EnterpriseUserId = user.EnterpriseUserId,
                        Lock = "locked",
                        DeleteIfPending = true,
                    });
                    lockedUsers.Add(user.EnterpriseUserId);
                }
            }

            // The batch can be empty even when removed users exist, for example when all of them
            // are active and locking is off.
            if (commands.Count == 0)
            {
                return Enumerable.Empty<long>();
            }

            if (lockedUsers.Count > 0)
            {
                WriteLog($"{lockedUsers.Count} User(s) to Delete/Lock.", string.Empty, EventLogEntryType.Information, true);
            }

			// execute commands
			var rs = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
			// A failure of the whole batch returns an empty set, so callers treat no user as
			// locked.
			if (!rs.IsSuccess)
			{
				WriteLog("User Delete Failed (" + rs.resultCode + "): " + rs.message, "ad_query_failure", EventLogEntryType.Error);
				return Enumerable.Empty<long>();
			}

			// check results
			for (var i = 0; i < rs.Results.Count; i++)
			{
				// Results are matched to commands by index, so result i belongs to commands[i].
				if (rs.Results[i].IsSuccess) continue;
				var cmd = commands[i];
				if (cmd is EnterpriseUserCommand userCommand && keeperUsers.TryGetValue(userCommand.EnterpriseUserId, out var user))
				{
					// Any failed user command drops that user from the returned set, even if
					// another command for the same user succeeded.
					lockedUsers.Remove(userCommand.EnterpriseUserId);
					WriteLog("Keeper User \"" + user.Username + "\" Lock Error (" + rs.Results[i].resultCode + "): " + rs.Results[i].message + ".", "", EventLogEntryType.Warning);
				}
			}
			return lockedUsers;
		}

        /// <summary>
        /// Returns a connected session. Throws when no bridge login is stored, when login does not
        /// reach the Connected state, or when the configured managed company cannot be found.
        /// </summary>
        internal async Task<AuthCommon> GetKeeperEndpoint()
        {
            var loginInfo = StorageManager.GetAdminLoginInfo(DbConnection, out var deviceToken);

            if (loginInfo == null)
            {
                throw new Exception("Bridge is not registered.");
            }

            var storage = loginInfo.ToConfigurationStorage();
            var auth = new AuthSync(storage)
            {
                ResumeSession = true,
            };
            auth.Endpoint.ClientVersion = ApiCommands.GetClientVersion();
            auth.Endpoint.DeviceName = "Enterprise Bridge";
            // Proxy settings are optional; without a proxy URL, no web proxy is set.
            var retrieved = StorageManager.GetProxyCredentials(DbConnection, out var proxyUrl, out var proxyUsername, out var proxyPassword, out deviceToken);
            if (retrieved)
            {
                if (!string.IsNullOrEmpty(proxyUrl))
                {
                    var uri = new Uri(proxyUrl);
                    auth.Endpoint.WebProxy = uri.GetWebProxyForCredentials(new[] { "Basic", "Digest" }, 
                        proxyUsername, proxyPassword);
                }
            }

            try
            {
                await auth.Login(loginInfo.UserName);
                // Any state other than Connected counts as a cancelled login, and the session is
                // disposed before the exception leaves.
                if (auth.Step.State != AuthState.Connected)
                {
                    auth.Dispose();
                    throw new KeeperCanceled();
                }
            }
            catch (Exception)
            {
                auth.Dispose();
                throw;
            }
            finally
            {
                // Runs whether or not login succeeded. It copies the server's clone code into the
                // stored resumption code when they differ, so the next login can resume the
                // session.
                var bConfig = storage.Get();
                var user = bConfig.Users.Get(loginInfo.UserName);
                if (user != null)
                {
                    if (!string.IsNullOrEmpty(user.LastDevice?.DeviceToken))
                    {
                        var device = bConfig.Devices.Get(user.LastDevice.DeviceToken);
                        var serverInfo = device?.ServerInfo.Get(auth.Endpoint.Server);
                        if (! string.IsNullOrEmpty(serverInfo?.CloneCode))
                        {
                            var serverId = auth.Endpoint.ServerKeyId;
                            if (serverInfo.CloneCode != loginInfo.ResumptionCode)
                            {
                                StorageManager.UpdateResumptionCode(serverInfo.CloneCode, serverId, DbConnection, out deviceToken);
                            }
                        }
                    }
                }
            }

            // Push notifications are released and detached, since the returned session only sends
            // commands.
            auth.PushNotifications?.Dispose();
            auth.SetPushNotifications(null);
            // With a managed company id, the enterprise is loaded to confirm that company exists.
            // A separate managed-company session is then logged in, and the parent session is
            // disposed in every case.
            if (loginInfo.McEnterpriseId > 0)
            {
                try
                {
                    var mcData = new ManagedCompanyData();
                    var enterpriseLoader = new EnterpriseLoader(auth, mcData);
                    await enterpriseLoader.Load();

                    EnterpriseManagedCompany mc = null;
                    if (mcData.ManagedCompanies != null)
                    {
                        mc = mcData.ManagedCompanies.FirstOrDefault(x => x.EnterpriseId == loginInfo.McEnterpriseId);
                    }

                    if (mc == null)
                    {
                        throw new Exception($"Managed company {loginInfo.McEnterpriseId} not found.");
                    }

                    var mcLogin = new ManagedCompanyAuth();
                    await mcLogin.LoginToManagedCompany(enterpriseLoader, loginInfo.McEnterpriseId);
                    return mcLogin;
                }
                finally
                {
                    auth.Dispose();
                }
            }
            
            return auth;
        }
	}
}
