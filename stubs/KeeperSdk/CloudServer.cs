// Stand-in for the vendor's cloud server, in process: sign-in, the JSON commands and the REST calls
// that the project sends, each doing its work on the shared CloudState.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using KeeperSecurity.Utils;

namespace KeeperSecurity.Authentication
{
    internal static class CloudServer
    {
        public const int ServerKeyId = 1;

        private static readonly DataContractJsonSerializerSettings JsonSettings = new DataContractJsonSerializerSettings
            { UseSimpleDictionaryFormat = true, EmitTypeInformation = EmitTypeInformation.Never };

        public static XElement ToJson(object value)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType(), JsonSettings).WriteObject(ms, value);
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(ms.ToArray(), XmlDictionaryReaderQuotas.Max))
                    return XElement.Load(reader);
            }
        }

        public static T FromJson<T>(XElement json)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, false))
                    json.WriteTo(writer);
                ms.Position = 0;
                return (T)new DataContractJsonSerializer(typeof(T), JsonSettings).ReadObject(ms);
            }
        }

        /// A JSON value: null, string, bool, number, an object (XElement) or an array of values.
        public static XElement J(string name, object value)
        {
            var e = new XElement(name);
            switch (value)
            {
                case null:
                    e.SetAttributeValue("type", "null");
                    break;
                case string s:
                    e.SetAttributeValue("type", "string");
                    e.Value = s;
                    break;
                case bool b:
                    e.SetAttributeValue("type", "boolean");
                    e.Value = b ? "true" : "false";
                    break;
                case int _:
                case long _:
                    e.SetAttributeValue("type", "number");
                    e.Value = value.ToString();
                    break;
                case XElement obj:
                    e.SetAttributeValue("type", "object");
                    e.Add(obj.Elements());
                    break;
                case System.Collections.IEnumerable items:
                    e.SetAttributeValue("type", "array");
                    foreach (var item in items) e.Add(J("item", item));
                    break;
            }
            return e;
        }

        public static XElement Obj(params object[] pairs)
        {
            var e = new XElement("root", new XAttribute("type", "object"));
            for (var i = 0; i < pairs.Length; i += 2) e.Add(J((string)pairs[i], pairs[i + 1]));
            return e;
        }

        public static string Str(this XElement e, string name) => e.Element(name)?.Attribute("type")?.Value == "null" ? null : e.Element(name)?.Value;
        public static long Long(this XElement e, string name) => long.TryParse(e.Str(name), out var v) ? v : 0;
        public static bool Bool(this XElement e, string name) => e.Str(name) == "true";

        public static XElement Success(params object[] pairs) => Obj(new object[] { "result", "success" }.Concat(pairs).ToArray());
        public static XElement Fail(string code, string message) => Obj("result", "fail", "result_code", code, "message", message);

        public static byte[] TreeKey(CloudEnterprise enterprise)
        {
            if (enterprise.TreeKey == null) enterprise.TreeKey = CryptoUtils.GenerateEncryptionKey().Base64UrlEncode();
            return CryptoUtils.Base64UrlDecode(enterprise.TreeKey);
        }

        /// Keys the seed does not hold are made on first use: the server key, tree keys, account keys,
        /// and the encrypted names of seeded nodes.
        public static void EnsureKeys(CloudState state)
        {
            if (state.ServerKey == null)
            {
                CryptoUtils.GenerateRsaKey(out var priv, out _);
                state.ServerKey = CryptoUtils.UnloadRsaPrivateKey(priv).Base64UrlEncode();
            }
            foreach (var account in state.Accounts.Where(a => a.DataKey == null))
            {
                account.DataKey = CryptoUtils.GenerateEncryptionKey().Base64UrlEncode();
                CryptoUtils.GenerateRsaKey(out var rsaPrivate, out var rsaPublic);
                account.RsaPrivate = CryptoUtils.UnloadRsaPrivateKey(rsaPrivate).Base64UrlEncode();
                account.RsaPublic = CryptoUtils.UnloadRsaPublicKey(rsaPublic).Base64UrlEncode();
                CryptoUtils.GenerateEcKey(out var ecPrivate, out var ecPublic);
                account.EcPrivate = CryptoUtils.UnloadEcPrivateKey(ecPrivate).Base64UrlEncode();
                account.EcPublic = CryptoUtils.UnloadEcPublicKey(ecPublic).Base64UrlEncode();
            }
            foreach (var node in state.Nodes.Where(n => n.EncryptedData == null && n.Name != null))
            {
                var enterprise = state.Enterprises.First(x => x.Id == node.EnterpriseId);
                var json = Encoding.UTF8.GetBytes("{\"displayname\":\"" + node.Name.Replace("\"", "\\\"") + "\"}");
                node.EncryptedData = CryptoUtils.EncryptAesV1(json, TreeKey(enterprise)).Base64UrlEncode();
                node.Name = null;
            }
        }

        public static long NextId(CloudEnterprise enterprise)
        {
            if (enterprise.NextId == 0) enterprise.NextId = ((long)enterprise.Id << 32) + 1000;
            return enterprise.NextId++;
        }

        /// One JSON command of the enterprise the session is logged in to.
        public static XElement Execute(CloudState state, int enterpriseId, string username, XElement rq)
        {
            var enterprise = state.Enterprises.First(x => x.Id == enterpriseId);
            var command = rq.Str("command");
            // Only these five commands are answered, and any other gets an unknown_command
            // failure, whereas the vendor's server takes many more commands.
            switch (command)
            {
                case "enterprise_allocate_ids":
                {
                    var count = (int)Math.Max(1, rq.Long("number_requested"));
                    var baseId = NextId(enterprise);
                    enterprise.NextId = baseId + count;
                    return Success("base_id", baseId, "number_allocated", count);
                }
                case "get_available_bridges":
                {
                    var account = state.Accounts.First(x => x.Username == username);
                    var nodes = state.Nodes.Where(x => x.EnterpriseId == enterpriseId).ToDictionary(x => x.Id);
                    var seats = state.Bridges.Where(x => nodes.ContainsKey(x.NodeId) && x.TransmissionKey == null)
                        .Select(x => Obj("bridge_id", x.BridgeId, "node_id", x.NodeId, "node_data", nodes[x.NodeId].EncryptedData, "verification_code", x.VerificationCode)).ToList();
                    var encTreeKey = CryptoUtils.EncryptAesV1(TreeKey(enterprise), CryptoUtils.Base64UrlDecode(account.DataKey));
                    return Success("enterprise_name", enterprise.Name, "tree_key", encTreeKey.Base64UrlEncode(), "key_type", 1,
                        "key_id", ServerKeyId, "bridges", seats);
                }
                case "register_bridge":
                {
                    var bridge = state.Bridges.FirstOrDefault(x => x.BridgeId == rq.Long("bridge_id")
                        && state.Nodes.Any(n => n.Id == x.NodeId && n.EnterpriseId == enterpriseId));
                    if (bridge == null) return Fail("invalid_bridge", "Bridge not found");
                    var transmissionKey = CryptoUtils.DecryptRsa(CryptoUtils.Base64UrlDecode(rq.Str("transmission_key")),
                        CryptoUtils.LoadRsaPrivateKey(CryptoUtils.Base64UrlDecode(state.ServerKey)));
                    if (!string.IsNullOrEmpty(bridge.VerificationCode))
                    {
                        var code = rq.Str("verification_code");
                        if (code == null || Encoding.UTF8.GetString(CryptoUtils.DecryptAesV1(CryptoUtils.Base64UrlDecode(code), transmissionKey)) != bridge.VerificationCode)
                            return Fail("invalid_verification_code", "Verification code does not match");
                    }
                    bridge.TransmissionKey = transmissionKey.Base64UrlEncode();
                    var node = state.Nodes.First(x => x.Id == bridge.NodeId);
                    node.BridgeId = bridge.BridgeId;
                    return Success("enterprise_name", enterprise.Name, "root_node", state.Nodes.First(x => x.EnterpriseId == enterpriseId && x.ParentId == 0).Id);
                }
                case "check_privileges":
                {
                    var isAdmin = state.Accounts.Any(x => x.Username == username && x.EnterpriseId == enterpriseId && x.IsAdmin)
                        || state.Enterprises.Any(x => x.Id == enterpriseId && x.ParentId > 0);
                    var privileges = rq.Element("privileges")?.Elements().Select(x => Obj("privilege", x.Value, "permitted", isAdmin)).ToList();
                    return Success("privileges", privileges ?? new List<XElement>());
                }
                case "execute":
                {
                    var results = new List<XElement>();
                    foreach (var sub in rq.Element("requests")?.Elements() ?? Enumerable.Empty<XElement>())
                    {
                        var rs = ExecuteSubCommand(state, enterprise, sub);
                        results.Add(rs);
                        if (rs.Str("result") != "success") break;
                    }
                    return Success("results", results);
                }
            }
            return Fail("unknown_command", $"Unknown command: {command}");
        }

        private static XElement ExecuteSubCommand(CloudState state, CloudEnterprise enterprise, XElement rq)
        {
            var nodes = state.Nodes.Where(x => x.EnterpriseId == enterprise.Id).ToDictionary(x => x.Id);
            var users = state.Users.Where(x => x.EnterpriseId == enterprise.Id).ToDictionary(x => x.Id);
            var roles = state.Roles.Where(x => x.EnterpriseId == enterprise.Id).ToDictionary(x => x.Id);
            var teams = state.Teams.Where(x => x.EnterpriseId == enterprise.Id).ToDictionary(x => x.Uid);
            var nodeId = rq.Long("node_id");
            var userId = rq.Long("enterprise_user_id");
            var roleId = rq.Long("role_id");
            var teamUid = rq.Str("team_uid");
            var command = rq.Str("command");
            XElement NoNode() => Fail("bad_inputs_node_id", $"Node {nodeId} not found");
            XElement NoUser() => Fail("bad_inputs_enterprise_user_id", $"User {userId} not found");
            XElement NoRole() => Fail("bad_inputs_role_id", $"Role {roleId} not found");
            XElement NoTeam() => Fail("bad_inputs_team_uid", $"Team {teamUid} not found");
            switch (command)
            {
                case "node_add":
                case "node_update":
                {
                    var parentId = rq.Long("parent_id");
                    if (!nodes.ContainsKey(parentId)) return Fail("bad_inputs_parent_id", $"Parent node {parentId} not found");
                    if (command == "node_add")
                    {
                        if (nodes.ContainsKey(nodeId)) return Fail("node_id_exists", $"Node {nodeId} already exists");
                        state.Nodes.Add(new CloudNode { Id = nodeId, EnterpriseId = enterprise.Id, ParentId = parentId, EncryptedData = rq.Str("encrypted_data") });
                    }
                    else
                    {
                        if (!nodes.TryGetValue(nodeId, out var node)) return NoNode();
                        node.ParentId = parentId;
                        node.EncryptedData = rq.Str("encrypted_data") ?? node.EncryptedData;
                    }
                    break;
                }
                case "node_delete":
                    if (!nodes.ContainsKey(nodeId)) return NoNode();
                    if (nodes.Values.Any(x => x.ParentId == nodeId) || users.Values.Any(x => x.NodeId == nodeId)
                        || roles.Values.Any(x => x.NodeId == nodeId) || teams.Values.Any(x => x.NodeId == nodeId))
                        return Fail("node_not_empty", "Node is not empty");
                    state.Nodes.RemoveAll(x => x.Id == nodeId);
                    break;
                case "role_add":
                case "role_update":
                    if (!nodes.ContainsKey(nodeId)) return NoNode();
                    if (command == "role_add")
                    {
                        if (roles.ContainsKey(roleId)) return Fail("role_id_exists", $"Role {roleId} already exists");
                        roles[roleId] = new CloudRole { Id = roleId, EnterpriseId = enterprise.Id };
                        state.Roles.Add(roles[roleId]);
                    }
                    else if (!roles.ContainsKey(roleId)) return NoRole();
                    roles[roleId].NodeId = nodeId;
                    roles[roleId].EncryptedData = rq.Str("encrypted_data") ?? roles[roleId].EncryptedData;
                    roles[roleId].NewUserInherit = rq.Bool("new_user_inherit");
                    roles[roleId].VisibleBelow = rq.Bool("visible_below");
                    break;
                case "role_delete":
                    if (!roles.ContainsKey(roleId)) return NoRole();
                    state.Roles.RemoveAll(x => x.Id == roleId);
                    state.Links.RemoveAll(x => x.Kind == "role" && x.Owner == roleId.ToString());
                    state.ManagedNodes.RemoveAll(x => x.RoleId == roleId);
                    break;
                case "role_user_add":
                case "role_user_remove":
                    if (!roles.ContainsKey(roleId)) return NoRole();
                    if (!users.ContainsKey(userId)) return NoUser();
                    state.Links.RemoveAll(x => x.Kind == "role" && x.Owner == roleId.ToString() && x.UserId == userId);
                    if (command == "role_user_add") state.Links.Add(new CloudLink { Kind = "role", Owner = roleId.ToString(), UserId = userId });
                    break;
                case "team_add":
                case "team_queue":
                {
                    if (teams.TryGetValue(teamUid ?? "", out var existing) && !(existing.Queued && command == "team_add"))
                    {
                        if (command == "team_add") return Fail("team_uid_exists", $"Team {teamUid} already exists");
                        existing.Name = rq.Str("team_name");
                        existing.EncryptedData = rq.Str("encrypted_data");
                        break;
                    }
                    if (command == "team_add" && !nodes.ContainsKey(nodeId)) return NoNode();
                    var team = existing ?? new CloudTeam { Uid = teamUid, EnterpriseId = enterprise.Id };
                    if (existing == null) state.Teams.Add(team);
                    team.Name = rq.Str("team_name");
                    team.Queued = command == "team_queue";
                    if (command == "team_add")
                    {
                        team.NodeId = nodeId;
                        team.RestrictEdit = rq.Bool("restrict_edit");
                        team.RestrictShare = rq.Bool("restrict_share");
                        team.RestrictView = rq.Bool("restrict_view");
                        team.EncryptedTeamKey = rq.Str("encrypted_team_key");
                        foreach (var link in state.Links.Where(x => x.Kind == "queued" && x.Owner == teamUid)) link.Kind = "team";
                    }
                    else
                    {
                        team.NodeId = nodes.Values.First(x => x.ParentId == 0).Id;
                        team.EncryptedData = rq.Str("encrypted_data");
                    }
                    break;
                }
                case "team_update":
                    if (!teams.TryGetValue(teamUid ?? "", out var updated) || updated.Queued) return NoTeam();
                    if (!nodes.ContainsKey(nodeId)) return NoNode();
                    updated.Name = rq.Str("team_name");
                    updated.NodeId = nodeId;
                    updated.RestrictEdit = rq.Bool("restrict_edit");
                    updated.RestrictShare = rq.Bool("restrict_share");
                    updated.RestrictView = rq.Bool("restrict_view");
                    break;
                case "team_delete":
                    if (!teams.ContainsKey(teamUid ?? "")) return NoTeam();
                    state.Teams.RemoveAll(x => x.Uid == teamUid);
                    state.Links.RemoveAll(x => (x.Kind == "team" || x.Kind == "queued") && x.Owner == teamUid);
                    break;
                case "team_queue_user":
                case "team_enterprise_user_add":
                case "team_enterprise_user_remove":
                    if (!teams.TryGetValue(teamUid ?? "", out var t)) return NoTeam();
                    if (!users.ContainsKey(userId)) return NoUser();
                    if (command == "team_enterprise_user_add" && t.Queued) return Fail("team_queued", "The team is not approved yet");
                    state.Links.RemoveAll(x => (x.Kind == "team" || x.Kind == "queued") && x.Owner == teamUid && x.UserId == userId);
                    if (command != "team_enterprise_user_remove")
                        state.Links.Add(new CloudLink { Kind = command == "team_queue_user" ? "queued" : "team", Owner = teamUid, UserId = userId });
                    break;
                case "enterprise_user_add":
                {
                    if (!nodes.ContainsKey(nodeId)) return NoNode();
                    var email = rq.Str("enterprise_user_username");
                    if (users.ContainsKey(userId)) return Fail("bad_inputs_enterprise_user_id", $"User {userId} already exists");
                    if (state.Users.Any(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase))
                        || state.Links.Any(x => x.Kind == "alias" && string.Equals(x.Owner, email, StringComparison.OrdinalIgnoreCase)))
                        return Fail("Email_already_taken", $"Email {email} is already taken");
                    if (users.Values.Count(x => x.Lock == 0) >= enterprise.Seats) return Fail("exceeded_license_seats", "All license seats are used");
                    state.Users.Add(new CloudUser { Id = userId, EnterpriseId = enterprise.Id, NodeId = nodeId, Email = email, Status = "invited",
                        EncryptedData = rq.Str("encrypted_data"), KeyType = rq.Str("key_type") });
                    break;
                }
                case "enterprise_user_update":
                    if (!users.TryGetValue(userId, out var u)) return NoUser();
                    if (!nodes.ContainsKey(nodeId)) return NoNode();
                    u.NodeId = nodeId;
                    u.EncryptedData = rq.Str("encrypted_data") ?? u.EncryptedData;
                    u.KeyType = rq.Str("key_type") ?? u.KeyType;
                    break;
                case "enterprise_user_lock":
                {
                    if (!users.TryGetValue(userId, out var lu)) return NoUser();
                    var lockValue = rq.Str("lock");
                    if (lockValue == "unlocked" && lu.Lock != 0 && users.Values.Count(x => x.Lock == 0) >= enterprise.Seats)
                        return Fail("exceeded_license_seats", "All license seats are used");
                    if (rq.Bool("delete_if_pending") && lu.Status == "invited")
                    {
                        state.Users.RemoveAll(x => x.Id == userId);
                        state.Links.RemoveAll(x => x.UserId == userId);
                        break;
                    }
                    lu.Lock = lockValue == "locked" ? 1 : lockValue == "disabled" ? 2 : 0;
                    break;
                }
                default:
                    return Fail("unknown_command", $"Unknown command: {command}");
            }
            return Obj("command", command, "result", "success");
        }
    }
}
