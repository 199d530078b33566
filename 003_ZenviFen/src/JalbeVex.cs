/*
 * Mirrors a directory tree of nodes and roles into Keeper enterprise nodes and roles under one
 * bridge node. It builds batched add, update and delete commands and sends them with the bridge
 * endpoint's auth. SyncNodes and SyncRoles first pair directory items with existing Keeper items
 * through MatchNodes and MatchRoles, then emit commands only for new or changed items, taking
 * fresh ids from GetEnterpriseId. GetEnterpriseId hands out ids from a range cached in
 * keeper_id_base and keeper_id_length under id_locker, refilling it from the SQLite store or from
 * Keeper, and StoreAllocatedIds writes whatever is left back to the store. SyncDeleteNodes removes
 * unclaimed Keeper nodes deepest first and returns the ids it deleted.
 */
using BrivaLin;
using BrivaLin.Data;
using ZenviFen.DataAccess;
using ZenviFen.KeeperApi;
using KeeperDirectoryServices.DataAccess;
using KeeperSecurity.Authentication;
using KeeperSecurity.Enterprise;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ZenviFen
{
    public partial class JalbeVex: ServiceBase, IKeeperServiceV1
    {
        private volatile int _kpUserCount = 0;
        private Thread _pollingThread;
        private Thread _upgradeThread;
        
        public const string DatabaseFileName = "ks_enterprise.sqlite";
        private bool _stopping;
        private int _comRetry = 0;
        private const int MaxRetries = 30;
        private bool _pollingStarted;
        private int _pollingPercent;
        private Thread _communicationThread;
        private ServiceHost _communicationsHost;
        private volatile bool _polling;

        /// <summary>
        /// Returns the next free enterprise id, or 0 when none could be obtained; callers treat 0
        /// as "skip this item". It tries three sources in order: the in-memory range, a range saved
        /// in the database, and a new range from Keeper.
        /// </summary>
        public async Task<long> GetEnterpriseId(BridgeEndpoint bridgeEndpoint)
        {
            long id = 0;
            // Fast path: take one id off the cached range. With base 1000 and length 3 this
            // returns 1000 and leaves base 1001, length 2.
            lock (id_locker)
            {
                if (keeper_id_length > 0)
                {
                    id = keeper_id_base;
                    keeper_id_base++;
                    keeper_id_length--;
                }
            }

            if (id == 0)
            {
                // The enterprise id is the upper 32 bits of the bridge id, used to find the range
                // stored for this enterprise.
                var enterpriseId = (int)(bridgeEndpoint.BridgeId >> 32);
                if (StorageManager.TryGetAllocatedIds(enterpriseId, DbConnection, out var range))
                {
                    lock (id_locker)
                    {
                        // A stored range with no ids left is ignored, so id stays 0 and Keeper is
                        // asked next.
                        if (range.Item2 > 0)
                        {
                            id = range.Item1;
                            keeper_id_base = range.Item1 + 1;
                            keeper_id_length = range.Item2 - 1;
                        }
                    }
                }
            }

            if (id == 0)
            {
                try
                {
                    // The await runs outside the lock, so another caller may refill the cache
                    // meanwhile; the re-check inside the lock below handles that.
                    var range = await EncCommands.AllocateEnterpriseIDs(bridgeEndpoint.Auth);
                    bool storeRange = false;
                    lock (id_locker)
                    {
                        // If the cache is still empty, the new range becomes the cache and its
                        // first id is returned: range (5000, 10) gives id 5000, base 5001, length
                        // 9. Otherwise an id is taken from the range another caller already
                        // cached, and the new range is kept for later.
                        if (keeper_id_length <= 0)
                        {
                            id = range.Item1;
                            keeper_id_base = range.Item1 + 1;
                            keeper_id_length = range.Item2 - 1;
                        }
                        else
                        {
                            id = keeper_id_base;
                            keeper_id_base++;
                            keeper_id_length--;
                            storeRange = true;
                        }
                    }

                    // The untouched new range is written to the database outside the lock so it is
                    // not lost.
                    if (storeRange)
                    {
                        StorageManager.StoreAllocatedIds(DbConnection, range.Item1, range.Item2);
                    }
                }
                catch (KeeperPostLoginErrors ple)
                {
                    // Only Keeper post-login and API errors are logged here, leaving id at 0. Any
                    // other exception propagates to the caller.
                    WriteLog("Failed to allocate ids from Keeper (" + ple.Code + "): " + ple.Message, ple.Code, EventLogEntryType.Error);
                }
                catch (KeeperApiException e)
                {
                    WriteLog("Failed to allocate ids from Keeper (" + e.Code + "): " + e.Message, e.Code, EventLogEntryType.Error);
                }
            }

            return id;
        }

        /// <summary>
        /// Moves the unused part of the cached range into the database and empties the cache, so
        /// those ids are not also handed out from memory. With base 1001 and length 4 it stores
        /// (1001, 4) and resets both to 0; an empty cache stores nothing.
        /// </summary>
        public void StoreAllocatedIds()
        {
            bool store = false;
            Tuple<long, int> range = null;
            lock (id_locker)
            {
                if (keeper_id_length > 0)
                {
                    range = new Tuple<long, int>(keeper_id_base, keeper_id_length);
                    keeper_id_base = 0;
                    keeper_id_length = 0;
                    store = true;
                }
            }

            if (store)
            {
                StorageManager.StoreAllocatedIds(DbConnection, range.Item1, range.Item2);
            }
        }

        /// <summary>
        /// Fills in KSID on directory nodes that have none (KSID &lt;= 0) by pairing them with
        /// Keeper nodes, in up to three passes of falling strictness, then pairs any still left
        /// with leftover Keeper nodes. Each pass rebuilds keeperWaitList, a map from a key to the
        /// Keeper ids carrying it. Each directory node takes the first id from its key's queue that
        /// is not yet used and is still in keeperNodes.
        /// </summary>
        private void MatchNodes(IDictionary<string, TreeNode> adNodes, IDictionary<long, KeeperNode> keeperNodes)
        {
            // With nothing on either side there is nothing to pair.
            if (adNodes.Count == 0 || keeperNodes.Count == 0) return;

            // Keys compare case-insensitively, so differences in GUID or name case do not block a
            // match.
            var keeperWaitList = new Dictionary<string, Queue<long>>(StringComparer.InvariantCultureIgnoreCase);
            // Keeper ids picked during this call; once picked, an id is skipped by later lookups
            // and passes.
            ISet<long> usedKeeperIds = new HashSet<long>();

            foreach (var matchIteration in Enumerable.Range(0, 3))
            {
                keeperWaitList.Clear();
                int adNodesCount;

                if (matchIteration == 0)
                {
                    // Pass 0 uses the saved mapping from directory GUID to enterprise id.
                    var nodeMapping = StorageManager.GetNodeMapping(DbConnection);
                    foreach (var kv in nodeMapping)
                    {
                        keeperWaitList.Add(kv.AdGuid, new Queue<long>(new[] { kv.EnterpriseId }));
                    }
                }
                else if (matchIteration == 1)
                {
                    // Pass 1 keys each unused Keeper node by its path of display names up to the
                    // top, e.g. "/Sales/East". The walk stops at a parent missing from
                    // keeperNodes, such as the bridge node that SyncNodes leaves out, or at a node
                    // without a display name.
                    foreach (var keeperId in keeperNodes.Values.Where(x => !usedKeeperIds.Contains(x.NodeId)).Select(x => x.NodeId).ToArray())
                    {
                        long currentId = keeperId;
                        string path = "";
                        while (true)
                        {
                            if (!keeperNodes.TryGetValue(currentId, out var node))
                            {
                                break;
                            }
                            if (string.IsNullOrEmpty(node.DisplayName))
                            {
                                break;
                            }

                            // Quotes are doubled in both the Keeper and the directory path, so
                            // both sides are built the same way.
                            var name = node.DisplayName.Replace("\"", @"""""");
                            path = $"/{name}{path}";
                            currentId = node.ParentId;
                        }

                        if (!string.IsNullOrEmpty(path))
                        {
                            keeperWaitList[path] = new Queue<long>(new[] { keeperId });
                        }
                    }
                }
                else if (matchIteration == 2)
                {
                    // Pass 2 keys by bare display name. Several Keeper nodes with the same name
                    // share one queue, so directory nodes with that name take them in order.
                    foreach (var node in keeperNodes.Values.Where(x => !usedKeeperIds.Contains(x.NodeId)))
                    {
                        if (!string.IsNullOrEmpty(node.DisplayName))
                        {
                            if (!keeperWaitList.TryGetValue(node.DisplayName, out _))
                            {
                                keeperWaitList.Add(node.DisplayName, new Queue<long>());
                            }
                            keeperWaitList[node.DisplayName].Enqueue(node.NodeId);
                        }
                    }
                }

                adNodesCount = 0;

                // Only nodes still without a KSID take part; their GUIDs are copied into an array
                // first because matches change KSID during the loop.
                foreach (var adNodeGuid in adNodes.Values.Where(x => x.KSID <= 0).Select(x => x.ADGUID).ToArray())
                {
                    if (!adNodes.TryGetValue(adNodeGuid, out var adNode)) continue;

                    var matchKey = "";

                    if (matchIteration == 0)
                    {
                        matchKey = adNodeGuid;
                    }
                    else if (matchIteration == 1)
                    {
                        // Builds the directory path from node names up through ParentGUID,
                        // stopping at a parent not in adNodes, to line up with the Keeper paths of
                        // pass 1.
                        string currentGuid = adNodeGuid;
                        while (true)
                        {
                            if (!adNodes.TryGetValue(currentGuid, out var node)) break;

                            var name = node.Name.Replace("\"", @"""""");
                            matchKey = $"/{name}{matchKey}";
                            currentGuid = node.ParentGUID;
                        }
                    }
                    else if (matchIteration == 2)
                    {
                        matchKey = adNode.Name;
                    }

                    // Counts nodes tried in this pass; a match takes one back, so what remains is
                    // the number still unmatched.
                    adNodesCount++;

                    if (!keeperWaitList.TryGetValue(matchKey, out var waitQueue))
                    {
                        continue;
                    }

                    // Ids already used or no longer in keeperNodes are dropped, and the next id in
                    // the queue is tried.
                    while (waitQueue.Count > 0)
                    {
                        var keeperId = waitQueue.Dequeue();
                        if (usedKeeperIds.Contains(keeperId))
                        {
                            continue;
                        }
                        if (!keeperNodes.ContainsKey(keeperId))
                        {
                            continue;
                        }
                        usedKeeperIds.Add(keeperId);
                        adNode.KSID = keeperId;
                        adNodesCount--;

                        break;
                    }
                }

                // Once every directory node tried in this pass has a match, later passes are
                // skipped.
                if (adNodesCount <= 0) break;
            }

            // Fallback: remaining directory nodes take unused Keeper nodes in enumeration order,
            // one each, until either side runs out.
            if (adNodes.Values.Any(x => x.KSID <= 0))
            {
                var availableNodes = new Queue<long>();
                foreach (var keeperNode in keeperNodes.Values.Where(x => !usedKeeperIds.Contains(x.NodeId)))
                {
                    availableNodes.Enqueue(keeperNode.NodeId);
                }
                foreach (var adNode in adNodes.Values.Where(x => x.KSID <= 0))
                {
                    if (availableNodes.Count == 0) break;

                    var keeperId = availableNodes.Dequeue();
                    if (usedKeeperIds.Contains(keeperId))
                    {
                        continue;
                    }
                    if (!keeperNodes.ContainsKey(keeperId))
                    {
                        continue;
                    }
                    usedKeeperIds.Add(keeperId);
                    adNode.KSID = keeperId;
                }
            }
        }

        /// <summary>
        /// Pairs directory nodes with Keeper nodes, walks the directory tree from its roots to
        /// build node_add and node_update commands, and sends them as one batch. It returns the
        /// GUIDs of directory nodes whose command failed. New nodes get their KSID from
        /// GetEnterpriseId before the batch is sent.
        /// </summary>
        internal async Task<IEnumerable<string>> SyncNodes(IEnumerable<TreeNode> ad, IEnumerable<KeeperNode> keeper, BridgeEndpoint bridgeEndpoint)
        {
            var failedNodeGuids = new List<string>();

            var keeperNodes = new Dictionary<long, KeeperNode>();
            foreach(var node in keeper)
            {
                // The bridge node is the root for everything synced here, so it is neither matched
                // nor updated.
                if (node.NodeId == bridgeEndpoint.NodeId) continue;
                keeperNodes[node.NodeId] = node;
            }

            var adNodes = new Dictionary<string, TreeNode>();
            foreach (var node in ad)
            {
                adNodes[node.ADGUID] = node;
            }

            MatchNodes(adNodes, keeperNodes);

            var commands = new List<IExecuteSubCommand>();
            int nodesToUpdate = 0;
            int nodesToAdd = 0;
            var nodesToRearrange = new List<NodeAddUpdateCommand>();
            // Compares one directory node with its Keeper node, then recurses into its children
            // with this node's KSID as their parent, so a parent's command is queued before its
            // children's.
            async Task CompareNodes(TreeNode node, long parentKSID)
            {
                string command = null;
                var rearrange = false;
                if (node.KSID > 0)
                {
                    if (keeperNodes.TryGetValue(node.KSID, out var keeperNode))
                    {
                        // An update is needed when the Keeper parent or display name differs; the
                        // name compare is case-sensitive.
                        if (node.KSID != keeperNode.NodeId
                          || parentKSID != keeperNode.ParentId
                          || string.Compare(node.Name, keeperNode.DisplayName) != 0)
                        {
                            nodesToUpdate++;
                            command = "node_update";
                            // The Keeper node's current encrypted data is copied onto the
                            // directory node before GetObjectEncryptedData runs on it.
                            node.EncryptedData = keeperNode.EncryptedData;
                        }
                        // A node whose parent changes is first parked under the bridge node; the
                        // real move is queued in nodesToRearrange.
                        rearrange = parentKSID != keeperNode.ParentId;
                    }
                    else
                    {
                        // A KSID that is not a Keeper node under this bridge gets no command, but
                        // its children are still visited with that KSID as their parent.
                        WriteLog($"Node \"{node.DNPath}\" is ignored.", "", EventLogEntryType.Warning, false);
                    }
                }
                else
                {
                    nodesToAdd++;
                    command = "node_add";
                    var enterpriseId = await GetEnterpriseId(bridgeEndpoint);
                    // Without an id the node is left out, and returning here also skips its whole
                    // subtree, since the children would have no parent id.
                    if (enterpriseId == 0) return;
                    node.KSID = enterpriseId;
                }

                if (!string.IsNullOrEmpty(command))
                {
                    // Encrypts the node's data with the bridge tree key; the command carries the
                    // result.
                    node.GetObjectEncryptedData(bridgeEndpoint.TreeKey);
                    var nodeCommand = new NodeAddUpdateCommand
                    {
                        Command = command,
                        NodeId = node.KSID,
                        ParentId = rearrange ? bridgeEndpoint.NodeId : parentKSID,
                        EncryptedData = node.EncryptedData,
                    };
                    commands.Add(nodeCommand);
                    // The second update moves the node to its real parent. It is appended after
                    // all other commands, so the parent exists by then even if it is added later
                    // in the batch.
                    if (rearrange)
                    {
                        nodesToRearrange.Add(new NodeAddUpdateCommand
                        {
                            Command = "node_update",
                            NodeId = node.KSID,
                            ParentId = parentKSID,
                            EncryptedData = node.EncryptedData,
                        });
                    }
                }

                // Children are compared one at a time, since each may await an id allocation.
                if (node.Children != null)
                {
                    foreach (var child in node.Children)
                    {
                        await CompareNodes(child, node.KSID);
                    }
                }
            }

            // Directory nodes with no parent GUID are the tops of the tree and go directly under
            // the bridge node.
            foreach (var node in adNodes.Values.Where(x => string.IsNullOrEmpty(x.ParentGUID)))
            {
                await CompareNodes(node, bridgeEndpoint.NodeId);
            }

            // Move NodeIds that didn't include any ldap-users
            // to the end so that their children don't fail. e.g. KC-1070
            commands.AddRange(nodesToRearrange);
            if (commands.Count > 0)
            {
                if (nodesToAdd > 0)
                {
                    WriteLog($"{nodesToAdd} Node(s) to Add.", "", EventLogEntryType.Information, notificationMessage: true);
                }
                if (nodesToUpdate > 0)
                {
                    WriteLog($"{nodesToUpdate} Node(s) to Update.", "", EventLogEntryType.Information, notificationMessage: true);
                }
                var rs = await commands.ExecuteCommand(bridgeEndpoint.Auth, ReportExecuteProgress);
                if (rs.IsSuccess)
                {
                    // Results line up with commands by index, so result i belongs to commands[i].
                    for (var i = 0; i < rs.Results.Count; i++)
                    {
                        if (!rs.Results[i].IsSuccess)
                        {
                            var command = commands[i];
                            if (command is NodeAddUpdateCommand naCommand)
                            {
                                // The failed command is traced back to its directory node by KSID.
                                var node = adNodes.Values.FirstOrDefault(x => x.KSID == naCommand.NodeId);
                                if (node != null)
                                {
                                    failedNodeGuids.Add(node.ADGUID);
                                    WriteLog("Node \"" + node.DNPath + "\" Keeper Sync Error (" + rs.Results[i].resultCode + "): " + rs.Results[i].message + ".", string.Empty, EventLogEntryType.Warning);
                                }
                            }
                        }
                    }
                    // Fewer results than commands means the batch stopped before running all of
                    // them.
                    if (rs.Results.Count < commands.Count)
                    {
                        WriteLog("Node sync was canceled. Please fix errors and run sync again.", "", EventLogEntryType.Warning);
                    }
                }
                else
                {
                    // When the whole batch fails, no GUIDs are returned as failed.
                    WriteLog("Team Sync Failed (" + rs.resultCode + "): " + rs.message, "ad_query_failure", EventLogEntryType.Error);
                }
            }

            return failedNodeGuids;
        }

        /// <summary>
        /// Deletes Keeper nodes below the bridge that no directory node points to, keeping those in
        /// skipNodes and the ancestors of such kept candidates, and returns the ids actually
        /// deleted. A null Keeper list means there are no candidates.
        /// </summary>
        internal async Task<IEnumerable<long>> SyncDeleteNodes(IEnumerable<TreeNode> ad, IEnumerable<KeeperNode> keeper, IEnumerable<long> skipNodes, BridgeEndpoint bridgeEndpoint)
        {
            var nodeLookup = new Dictionary<long, KeeperNode>();
            if (keeper != null)
            {
                foreach (var node in keeper)
                {
                    if (node.NodeId == bridgeEndpoint.NodeId) continue;
                    nodeLookup.Add(node.NodeId, node);
                }
            }

            // Starts from skipNodes; calculateNodeDepth adds the ancestors of any non-empty
            // candidate it walks.
            var nonEmptyNodes = new HashSet<long>(skipNodes);
            var nodeIds = new HashSet<long>();

            nodeIds.UnionWith(nodeLookup.Keys);
            // Candidates are Keeper ids that no directory node holds as its KSID; with none,
            // nothing is sent.
            nodeIds.ExceptWith(ad.Where(x => x.KSID> 0).Select(x => x.KSID));
            if (nodeIds.Count == 0)
            {
                return Enumerable.Empty<long>();
            }

            // Depth below the bridge node; a node that is not empty keeps its parents too.
            int calculateNodeDepth(long nodeId, int depth, bool nonEmpty)
            {
                // Each step up adds one to the depth, and the walk ends at an id not in
                // nodeLookup, such as the bridge node. The depth is capped at the number of nodes,
                // which ends the walk on a loop of parents.
                if (nodeLookup.TryGetValue(nodeId, out var node) && depth < nodeLookup.Count)
                {
                    if (nonEmpty) nonEmptyNodes.Add(node.ParentId);
                    return calculateNodeDepth(node.ParentId, depth + 1, nonEmpty);
                }
                return depth;
            }

            var nodeDepths = new Dictionary<long, int>();
            foreach (var nodeId in nodeIds)
            {
                // A node directly under the bridge gets depth 1, its child depth 2.
                nodeDepths.Add(nodeId, calculateNodeDepth(nodeId, 0, nonEmptyNodes.Contains(nodeId)));
            }
            // Deepest first, so a child is deleted before its parent: depth 2 before depth 1.
            var nodesToDelete = nodeIds
                .Where(x => !nonEmptyNodes.Contains(x))
                .OrderByDescending(x => nodeDepths[x])
                .ToList();

            var commands = nodesToDelete.Select(nodeId => new NodeDeleteCommand
            {
                Command = "node_delete",
                NodeId = nodeId
            }).Cast<IExecuteSubCommand>().ToList();

            if (commands.Count > 0)
            {
                WriteLog($"{commands.Count} Node(s) to Delete.", "", EventLogEntryType.Information, notificationMessage: true);
                var rs = await EncCommands.ExecuteCommand(commands, bridgeEndpoint.Auth, ReportExecuteProgress);
                if (!rs.IsSuccess)
                {
                    WriteLog("Team Delete Failed (" + rs.resultCode + "): " + rs.message, "ad_query_failure", EventLogEntryType.Error);
                    // On a failed batch, no nodes are reported as deleted.
                    nodesToDelete.Clear();
                }
                else
                {
                    for (int i = 0; i < rs.Results.Count; i++)
                    {
                        if(!rs.Results[i].IsSuccess)
                        {
                            var command = commands[i];
                            if (command is NodeDeleteCommand nd)
                            {
                                // Nodes whose delete failed are dropped from the result, which
                                // then lists only deleted ids.
                                nodesToDelete.Remove(nd.NodeId);
                                if (nodeLookup.TryGetValue(nd.NodeId, out var node))
                                {
                                    WriteLog("Keeper Node \"" + node.DisplayName + "\" Delete Error (" + rs.Results[i].resultCode + "): " + rs.Results[i].message + ".", "", EventLogEntryType.Warning);
                                }
                            }
                        }
                    }
                }
            }

            return nodesToDelete;
        }

        /// <summary>
        /// Fills in KSID on directory roles that have none, in two passes: the saved role mapping
        /// by GUID, then display name. Unlike nodes, roles left unmatched get no fallback and are
        /// added later as new roles.
        /// </summary>
        private void MatchRoles(IDictionary<string, KSRole> adRoles, IDictionary<long, KeeperRole> keeperRoles)
        {
            if (adRoles.Count == 0 || keeperRoles.Count == 0) return;

            var matchedRoles = new HashSet<long>();
            var keeperWaitList = new Dictionary<string, Queue<long>>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var matchIteration in Enumerable.Range(0, 2))
            {
                keeperWaitList.Clear();

                if (matchIteration == 0)
                {
                    var roleMapping = StorageManager.GetRoleMapping(DbConnection);
                    foreach (var kv in roleMapping)
                    {
                        if (!matchedRoles.Contains(kv.EnterpriseId))
                        {
                            // The indexer keeps the last mapping for a GUID; ids already matched
                            // are left out.
                            keeperWaitList[kv.AdGuid] = new Queue<long>(new[] { kv.EnterpriseId });
                        }
                    }
                }
                else if (matchIteration == 1)
                {
                    // Keeper roles sharing a display name share a queue and are handed out in
                    // order.
                    foreach (var kv in keeperRoles.Values.Where(x => !matchedRoles.Contains(x.RoleId)))
                    {
                        if (!string.IsNullOrEmpty(kv.DisplayName))
                        {
                            if (!keeperWaitList.TryGetValue(kv.DisplayName, out _))
                            {
                                keeperWaitList.Add(kv.DisplayName, new Queue<long>());
                            }
                            keeperWaitList[kv.DisplayName].Enqueue(kv.RoleId);
                        }
                    }
                }

                var adRolesCount = 0;
                foreach (var role in adRoles.Values.Where(x => x.KSID <= 0))
                {
                    adRolesCount++;

                    // Pass 0 keys by GUID, pass 1 by name, both case-insensitive through the wait
                    // list's comparer.
                    var matchKey = (matchIteration == 0) ? role.ADGUID : role.Name;
                    if (!keeperWaitList.TryGetValue(matchKey, out var waitList))
                    {
                        continue;
                    }

                    // An id already used, or no longer a Keeper role, is skipped in favour of the
                    // next one in the queue.
                    while (waitList.Count > 0) {
                        var roleId = waitList.Dequeue();
                        if (matchedRoles.Contains(roleId))
                        {
                            continue;
                        }
                        if (!keeperRoles.ContainsKey(roleId))
                        {
                            continue;
                        }
                        adRolesCount--;
                        role.KSID = roleId;
                        matchedRoles.Add(roleId);

                        break;
                    }
                }
                // Stops early once every role that took part in the pass is matched.
                if (adRolesCount == 0) break;
            }
        }

        /// <summary>
        /// Resolves each directory role's parent node, pairs roles with Keeper roles, and sends
        /// role_add and role_update commands in one batch. It returns the GUIDs of roles whose
        /// command failed. nodeLookup maps a directory node GUID to the KSID found for it.
        /// </summary>
        internal async Task<IEnumerable<string>> SyncRoles(IEnumerable<KSRole> ad, IEnumerable<KeeperRole> keeper, IDictionary<string, long> nodeLookup, IEnumerable<long> managedRoles, BridgeEndpoint bridgeEndpoint)
        {
            var adRoles = new Dictionary<string, KSRole>();
            foreach (var role in ad)
            {
                adRoles[role.ADGUID] = role;
                // A parent GUID not in nodeLookup leaves ParentKSID unchanged; unresolved parents
                // are placed under the bridge node below.
                if (nodeLookup.TryGetValue(role.ParentGUID, out var ksid))
                {
                    role.ParentKSID = ksid;
                }
            }
            
            // No directory roles means nothing to add or update.
            if (adRoles.Count == 0)
            {
                return Enumerable.Empty<string>();
            }

            var keeperRoles = new Dictionary<long, KeeperRole>();
            if (keeper != null)
            {
                foreach (var role in keeper)
                {
                    keeperRoles[role.RoleId] = role;
                }
            }

            MatchRoles(adRoles, keeperRoles);

            var commands = new List<IExecuteSubCommand>();
            var rolesToUpdate = 0;
            var rolesToAdd = 0;
            foreach (var role in adRoles.Values)
            {
                // A ParentKSID of 0 or less means the parent node was not resolved.
                if (role.ParentKSID <= 0)
                {
                    WriteLog("Cannot resolve node for role " + role.Name + ". Adding to the root node", string.Empty, EventLogEntryType.Information, notificationMessage: true);
                    role.ParentKSID = bridgeEndpoint.NodeId;
                }

                string command = null;
                if (role.KSID > 0)
                {
                    if (keeperRoles.TryGetValue(role.KSID, out var kr))
                    {
                        // This name compare is ordinal and case-sensitive.
                        if (role.ParentKSID != kr.NodeId || string.CompareOrdinal(role.Name, kr.DisplayName) != 0)
                        {
                            rolesToUpdate++;
                            command = "role_update";
                            // The Keeper role's encrypted data is carried over before
                            // GetObjectEncryptedData runs with the tree key.
                            role.EncryptedData = kr.EncryptedData;
                        }
                    }
                }
                else
                {
                    role.KSID = await GetEnterpriseId(bridgeEndpoint);
                    // When no id could be allocated, the role is skipped for this run and its KSID
                    // stays 0.
                    if (role.KSID == 0) continue;
                    rolesToAdd++;

                    command = "role_add";
                }

                if (!string.IsNullOrEmpty(command))
                {
                    role.GetObjectEncryptedData(bridgeEndpoint.TreeKey);

                    commands.Add(new RoleAddUpdateCommand
                    {
                        Command = command,
                        RoleId = role.KSID,
                        NodeId = role.ParentKSID,
                        EncryptedData = role.EncryptedData
                    });
                }
                command = null;
            }

            var failedRoleGuids = new List<string>();
            if (commands.Count > 0)
            {
                if (rolesToAdd > 0)
                {
                    WriteLog($"{rolesToAdd} Role(s) to Add.", "", EventLogEntryType.Information, notificationMessage: true);
                }
                if (rolesToUpdate > 0)
                {
                    WriteLog($"{rolesToUpdate} Role(s) to Update.", "", EventLogEntryType.Information, notificationMessage: true);
                }
                var rs = await commands.ExecuteCommand(bridgeEndpoint.Auth, ReportExecuteProgress);

                if (rs.IsSuccess)
                {
                    // As with nodes, result i belongs to commands[i], and the failed role is found
                    // by its KSID.
                    for (var i = 0; i < rs.Results.Count; i++)
                    {
                        if (rs.Results[i].IsSuccess) continue;

                        var command = commands[i];
                        if (command is RoleAddUpdateCommand ra)
                        {
                            var role = adRoles.Values.FirstOrDefault(x => x.KSID == ra.RoleId);
                            if (role != null)
                            {
                                failedRoleGuids.Add(role.ADGUID);
                                WriteLog("Role \"" + role.DNPath + "\" Keeper Sync Error (" + rs.Results[i].resultCode + "): " + rs.Results[i].message + ".", "", EventLogEntryType.Warning);
                            }
                        }
                    }
                }
                else
                {
                    // When the whole batch fails, no GUIDs are returned as failed.
                    WriteLog("Role Sync Failed (" + rs.resultCode + "): " + rs.message, "ad_query_failure", EventLogEntryType.Error);
                }
            }

            // Roles whose KSID is not among the Keeper roles get no command and are not reported
            // here.
            return failedRoleGuids;

        }
    }
}
