/*
 * Reads directory data over LDAP, from Active Directory or an OpenLDAP server as ServiceSettings
 * selects, and turns it into tree nodes, roles, teams and users linked by parent GUIDs. Connection
 * and bind parameters come from the settings, and each LDAP query opens and explicitly binds its
 * own connection; AdEntityQuery runs the paged searches and per-type setters fill entities from
 * the returned attributes. QueryADTree must run first, because LDAPRoleQuery, LDAPTeamQuery and
 * LDAPUserQuery keep only entries whose parent DN is one of the nodes passed in. LDAPUserQuery
 * also needs those roles and teams to resolve direct, uid-based and nested group membership. DN
 * strings are split and walked by helpers that skip backslash-escaped commas.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace BrivaLin.Data
{
    public static class SettingsQueryExtensions
    {
        /// <summary>
        /// Domain record produced by QueryDomains; DomainName is the dotted form of DNPath when
        /// every DN component is a DC= part, otherwise the DN itself.
        /// </summary>
        public class AdDomain : IAdDomain, IKSEntity
        {
            public string DomainName { get; set; }
            public string ADGUID { get; set; }
            public string DNPath { get; set; }
            public bool IsForestRoot { get; set; }
        }

        /// <summary>
        /// Raw user record filled by the AdUserQuery setter; MemberOf holds group DNs from memberOf
        /// in a default, case-sensitive set and is later matched against the case-insensitive role
        /// and team lookups.
        /// </summary>
        public class AdUser : IKSEntity
        {
            public string ADGUID { get; set; }
            public string DNPath { get; set; }
            public string CommonName { get; set; }
            public string Email { get; set; }
            public string SamAcctName { get; set; }
            public string Firstname { get; set; }
            public string Lastname { get; set; }
            public string Uid { get; set; }
            public bool IsDisabled { get; set; }
            public string Status { get; set; }
            public DateTime? AccountExpires { get; set; }
            public ISet<string> MemberOf { get; } = new HashSet<string>();
        }

        /// <summary>
        /// Group as read for roles, teams and nested-membership expansion; Members holds member DNs
        /// or uid=&lt;value&gt; entries built from memberUid, and NextMemberRange holds the next
        /// ranged member attribute to fetch when the server returned only part of a large member
        /// list.
        /// </summary>
        public class AdGroup : IKSEntity, IKSMembers, IAttributeRanges
        {
            public string ADGUID { get; set; }
            public string DNPath { get; set; }
            public string Name { get; set; }
            public List<string> Members { get; } = new List<string>();
            IList<string> IKSMembers.Members => Members;

            public bool HasAttributeRanges => !string.IsNullOrEmpty(this.NextMemberRange);

            internal string NextMemberRange;

            /// <summary>
            /// Hands the pending range attribute to AdEntityQuery and clears it, so that its fetch
            /// loop continues only when the setter, run on the fetched slice, stores a further
            /// range.
            /// </summary>
            public string NextAttribute()
            {
                var result = this.NextMemberRange;
                this.NextMemberRange = null;
                return result;
            }
        }

        /// <summary>
        /// Splits a ranged attribute name into name, low bound and high bound; for
        /// member;range=0-1499 the groups are member, 0 and 1499, and a high bound of * marks the
        /// final slice.
        /// </summary>
        static Regex RangePattern = new Regex(@"(\w+);range=(\d+)-(.+)");

        /// <summary>
        /// Prefix checked on the first DN component to derive a group name before any name or cn
        /// attribute is applied.
        /// </summary>
        const string CNPrefix = "CN=";
        const string UIDPrefix = "UID=";

        /// <summary>
        /// UseGc is forced on when the whole forest is exported, so GetLdapConnection picks a
        /// global catalog port whenever no port is configured.
        /// </summary>
        public static LdapConnectionParameters GetLdapConnectionParameters(this ServiceSettings settings)
        {
            return new LdapConnectionParameters
            {
                IsOpenLdap = settings.IsOpenLDAP,
                Host = settings.LDAPHost,
                Port = settings.Port,
                UseSsl = settings.LDAPSSL,
                CertificateIssueLevel = settings.CertificateIssueLevel,
                UseGc = settings.UseGC || settings.ExportForest
            };
        }

        /// <summary>
        /// BindLdapConnection decides from IsOpenLdap how Username is interpreted.
        /// </summary>
        public static LdapBindParameters GetLdapBindParameters(this ServiceSettings settings)
        {
            return new LdapBindParameters
            {
                IsOpenLdap = settings.IsOpenLDAP,
                Username = settings.LDAPUser,
                Password = settings.LDAPPass
            };
        }

        /// <summary>
        /// Returns an unbound connection; because AutoBind is off, callers must call
        /// BindLdapConnection before sending any request.
        /// </summary>
        public static LdapConnection GetLdapConnection(this LdapConnectionParameters connectionParameters)
        {
            var port = connectionParameters.Port;
            // A port of zero selects the default for the mode: GcsPort or GcPort for the global
            // catalog with or without SSL, and LdapsPort or LdapPort otherwise, all taken from
            // Settings.
            if (port == 0) {
                port = connectionParameters.UseGc
                    ? (connectionParameters.UseSsl ? Settings.GcsPort : Settings.GcPort)
                    : (connectionParameters.UseSsl ? Settings.LdapsPort : Settings.LdapPort);
            }

            // Basic bind is used for OpenLDAP and Negotiate otherwise, which is why
            // BindLdapConnection supplies a domain only in the second case.
            var connection = new LdapConnection(new LdapDirectoryIdentifier(connectionParameters.Host, port))
            {
                AuthType = connectionParameters.IsOpenLdap ? AuthType.Basic : AuthType.Negotiate,
                AutoBind = false
            };
            // LDAP version 3 is set before any bind takes place.
            connection.SessionOptions.ProtocolVersion = 3;
            // With SSL the channel is protected by TLS; without it, non-OpenLDAP connections ask
            // Negotiate to sign and seal traffic instead, while OpenLDAP connections get neither.
            if (connectionParameters.UseSsl)
            {
                const int levelSkip = 0;
                connection.SessionOptions.SecureSocketLayer = true;

                // Establish TLS secured LDAP server connection
                if (connectionParameters.CertificateIssueLevel > 10)
                {
                    connection.SessionOptions.VerifyServerCertificate = (c, certificate) => true;
                }
                else if (connectionParameters.CertificateIssueLevel > levelSkip)
                {
                    // When CertificateIssueLevel is above 0 and not above 10, the default check is
                    // replaced by an X509 chain build that skips revocation lookup, and the
                    // certificate is accepted only if the chain builds; a level of 0 or below
                    // leaves the library's default verification in place.
                    connection.SessionOptions.VerifyServerCertificate =
                        (c, certificate) =>
                        {
                            var cert = new X509Certificate2(certificate);
                            var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
                            var result = chain.Build(cert);
                            if (!result)
                            {
                                foreach (var item in chain.ChainStatus)
                                {
                                }
                            }
                            return result;
                        };
                }
            } else if (!connectionParameters.IsOpenLdap)
            {
                connection.SessionOptions.Sealing = true;
                connection.SessionOptions.Signing = true;
            }
            return connection;
        }

        public static void BindLdapConnection(this LdapConnection connection, LdapBindParameters bindParameters)
        {
            NetworkCredential credential;
            // OpenLDAP binds with the username exactly as given, with no domain.
            if (bindParameters.IsOpenLdap)
            {
                credential = new NetworkCredential(bindParameters.Username, bindParameters.Password);
            }
            else
            {
                // For Active Directory, a DOMAIN\name username is split so that the domain goes
                // into the credential, e.g. CORP\svc gives user svc in domain CORP; any other form
                // gets the machine's joined NetBIOS domain, or an empty domain when the machine is
                // not joined.
                var parts = bindParameters.Username.Split('\\');
                credential = parts.Length == 2
                    ? new NetworkCredential(parts[1], bindParameters.Password, parts[0])
                    : new NetworkCredential(bindParameters.Username, bindParameters.Password, GetDomainNetbiosName());
            }
            connection.Bind(credential);
        }

        /// <summary>
        /// Reads the local machine's join state through NetGetJoinInformation and returns the
        /// NetBIOS domain name only when the call succeeds and the machine is joined to a domain;
        /// otherwise it returns an empty string. The finally block frees the native buffer on every
        /// path, including the early return.
        /// </summary>
        public static string GetDomainNetbiosName()
        {
            var joinInfoBufferPtr = IntPtr.Zero;
            try
            {
                PInvoke.NetJoinStatus joinStatus;
                var result = PInvoke.NetGetJoinInformation(null, out joinInfoBufferPtr, out joinStatus);
                if (result == 0 && joinStatus == PInvoke.NetJoinStatus.NetSetupDomainName)
                {
                    // The name is copied into a managed string before the finally block frees the
                    // native buffer.
                    return System.Runtime.InteropServices.Marshal.PtrToStringAuto(joinInfoBufferPtr);
                }
            }
            finally
            {
                if (joinInfoBufferPtr != IntPtr.Zero)
                {
                    PInvoke.NetApiBufferFree(joinInfoBufferPtr);
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the DNS domain name that the local network stack reports for this machine,
        /// normalised to empty when the machine is outside any domain.
        /// </summary>
        public static string GetDomainController()
        {
            var domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            // Mono reports a machine outside any domain as "(none)" where Windows gives "".
            return domainName == "(none)" ? "" : domainName;
        }

        /// <summary>
        /// Lists domains through the Active Directory API for the forest of the configured account.
        /// If that yields nothing, or the server is OpenLDAP, it falls back to reading one base
        /// entry over LDAP. Exceptions from either path are caught, so the result may be empty.
        /// </summary>
        public static IEnumerable<IAdDomain> QueryDomains(this ServiceSettings settings)
        {
            var result = new List<IAdDomain>();
            if (!settings.IsOpenLDAP) {
                try
                {
                    var domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(
                                new DirectoryContext(DirectoryContextType.Domain, settings.LDAPUser, settings.LDAPPass));
                    // The forest root's entry is read once so that each domain can be flagged by
                    // comparing GUIDs.
                    using var forestRoot = domain.Forest.RootDomain.GetDirectoryEntry();

                    foreach (System.DirectoryServices.ActiveDirectory.Domain d in domain.Forest.Domains) {
                        // Each domain is tried on its own, so a domain that cannot be read is
                        // logged and skipped without losing the others.
                        try
                        {
                            using var de = d.GetDirectoryEntry();

                            var x = new AdDomain
                            {
                                ADGUID = de.Guid.ToString(),
                                DNPath = de.Properties["distinguishedname"][0].ToString(),
                                IsForestRoot = de.Guid == forestRoot.Guid
                            };

                            // DomainName defaults to the DN and becomes a dotted name only when
                            // every component starts with dc=, e.g. DC=corp,DC=example,DC=com
                            // gives corp.example.com; a DN containing an O= or OU= part keeps its
                            // DN form.
                            x.DomainName = x.DNPath;
                            var parts = x.DomainName.Split(',');
                            if (parts.All(y => y.StartsWith("dc=", StringComparison.InvariantCultureIgnoreCase))) {
                                parts = parts.Select(y => y.Substring(3)).ToArray();
                                x.DomainName = string.Join(".", parts);
                            }

                            System.Diagnostics.Trace.WriteLine($"Domain added. Name: {x.DomainName}, DN: {x.DNPath}");
                            result.Add(x);
                        }
                        catch (Exception e) {
                            System.Diagnostics.Trace.WriteLine($"Exception: {e.Message}");
                        }
                    }
                } catch(Exception e) {
                    System.Diagnostics.Trace.WriteLine($"Exception: {e.Message}");
                }
            }

            // An Active Directory result wins; the LDAP fallback runs only when that path added no
            // domain.
            if (result.Count > 0) {
                return result;
            }

            try {
                var lParams = settings.GetLdapConnectionParameters();
                // UseGc is cleared so that the fallback connection never takes global catalog
                // defaults, whatever UseGC or ExportForest say.
                lParams.UseGc = false;
                using (var ldap = GetLdapConnection(lParams)) {
                    ldap.Timeout = TimeSpan.FromSeconds(10);
                    ldap.BindLdapConnection(settings.GetLdapBindParameters());

                    // Base-scope search on the DN from GetDirectoryBaseDN, asking only for the two
                    // identifier attributes that either server type may supply.
                    var search = new SearchRequest(ldap.GetDirectoryBaseDN(), (string)null, SearchScope.Base, new[] { "entryUUID", "objectGuid" });

                    var response = (SearchResponse)ldap.SendRequest(search);
                    if (response != null && response.ResultCode == ResultCode.Success && response.Entries.Count > 0) {
                        var entry = response.Entries[0];
                        string adGuid = "";
                        var attributeNames = entry.Attributes.AttributeNames;
                        foreach (string attrName in attributeNames)
                        {
                            var attr = entry.Attributes[attrName];
                            if (attr.Count == 0) {
                                continue;
                            }
                            if (attrName.Equals("entryUUID", StringComparison.InvariantCultureIgnoreCase) ||
                                attrName.Equals("objectGuid", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A string value is kept as is. A byte array is read as a GUID; an
                                // array that is not 16 bytes long makes the Guid constructor
                                // throw, and the outer catch then returns the still-empty result.
                                if (attr[0] is string b64) {
                                    adGuid = b64;
                                } else if (attr[0] is byte[] raw) {
                                    var guid = new Guid(raw);
                                    adGuid = guid.ToString();
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(adGuid)) {
                            var x = new AdDomain {
                                ADGUID = adGuid,
                                DNPath = entry.DistinguishedName
                            };

                            x.DomainName = x.DNPath;
                            var parts = x.DomainName.Split(',');
                            if (parts.All(y => y.StartsWith("dc=", StringComparison.InvariantCultureIgnoreCase))) {
                                parts = parts.Select(y => y.Substring(3)).ToArray();
                                x.DomainName = string.Join(".", parts);
                            }

                            // The fallback yields at most one domain and never marks it as forest
                            // root, so QueryADTree in forest mode treats it as a root of its own.
                            x.IsForestRoot = false;
                            result.Add(x);
                        }
                    }
                }
            }
            catch (Exception) {
            }

            return result;
        }

        /// <summary>
        /// Collects the attribute names a user-like object may carry by reading the server schema.
        /// The root DSE gives the subschema entry, the objectClasses definitions there are parsed,
        /// and attributes are gathered up the superclass chain. mail is always included, so the
        /// result holds at least that name when no schema entry is found.
        /// </summary>
        public static IEnumerable<string> GetSchemaAttributes(this ServiceSettings settings, string objectType)
        {
            var result = new HashSet<string>();
            result.Add("mail");

            var lParams = settings.GetLdapConnectionParameters();
            using (var ldap = GetLdapConnection(lParams)) {
                ldap.Timeout = TimeSpan.FromSeconds(10);
                ldap.BindLdapConnection(settings.GetLdapBindParameters());

                // An empty base with Base scope addresses the root DSE, which names the subschema
                // entry.
                var search = new SearchRequest("", (string)null, SearchScope.Base, "subschemaSubentry");
                var response = (SearchResponse)ldap.SendRequest(search);

                string schemaEntry = "";
                // The subschemaSubentry value is matched without regard to case; if it is absent,
                // the schema reads below are skipped.
                if (response != null && response.ResultCode == ResultCode.Success && response.Entries.Count > 0) {
                    var entry = response.Entries[0];
                    var attributeNames = entry.Attributes.AttributeNames;
                    foreach (string attrName in attributeNames) {
                        if (attrName.Equals("subschemaSubentry", StringComparison.InvariantCultureIgnoreCase)) {
                            var attr = entry.Attributes[attrName];
                            if (attr.Count > 0) {
                                schemaEntry = attr[0].ToString();
                            }
                        }
                    }
                }

                // objectAttributes maps each class name to its MAY and MUST attributes, and
                // inheritance maps a class to its SUP class.
                var objectAttributes = new Dictionary<string, ISet<string>>();
                var inheritance = new Dictionary<string, string>();


                if (!string.IsNullOrEmpty(schemaEntry)) {
                    search = new SearchRequest(schemaEntry, (string)null, SearchScope.Base, "objectClasses");
                    response = (SearchResponse)ldap.SendRequest(search);
                    if (response != null && response.ResultCode == ResultCode.Success) {
                        var objectClasses = response.Entries[0].Attributes["objectClasses"];
                        for (int i = 0; i < objectClasses.Count; i++) {
                            var ocl = objectClasses[i].ToString();
                            // The patterns need a space on both sides, e.g. ( ... NAME 'person'
                            // SUP top ... MUST ( sn $ cn ) ... ) gives class person, superclass
                            // top and attributes sn and cn; MAY and MUST lists are read only in
                            // their parenthesised, $-separated form.
                            var m = System.Text.RegularExpressions.Regex.Match(ocl, " NAME \\'(\\w+)\\' ");
                            if (m != null && m.Groups.Count == 2) {
                                var name = m.Groups[1].Value;
                                if (name.Equals("person")) {
                                    name = name.ToLower();
                                }
                                var attrs = new HashSet<string>();
                                m = System.Text.RegularExpressions.Regex.Match(ocl, " SUP (\\w+) ");
                                if (m != null && m.Groups.Count == 2) {
                                    inheritance[name] = m.Groups[1].Value;
                                }
                                // The set is stored before it is filled, and it is the same
                                // object, so the additions below land in the map.
                                objectAttributes[name] = attrs;
                                m = System.Text.RegularExpressions.Regex.Match(ocl, " MAY \\(([^\\)]*)\\) ");
                                if (m != null && m.Groups.Count == 2) {
                                    var attrs2 = m.Groups[1].Value.Split('$');
                                    foreach (var a in attrs2) {
                                        attrs.Add(a.Trim());
                                    }
                                }
                                m = System.Text.RegularExpressions.Regex.Match(ocl, " MUST \\(([^\\)]*)\\) ");
                                if (m != null && m.Groups.Count == 2) {
                                    var attrs2 = m.Groups[1].Value.Split('$');
                                    foreach (var a in attrs2) {
                                        attrs.Add(a.Trim());
                                    }
                                }
                            }
                        }
                    }

                    if (objectAttributes.Count > 0) {
                        // The walk starts at user, or at inetOrgPerson when the schema has no user
                        // class, and follows SUP links, e.g. inetOrgPerson to organizationalPerson
                        // to person to top, adding each class's attributes; it stops at a class
                        // with no parsed definition or no superclass.
                        string objClass = new[] { "user", "inetOrgPerson" }.FirstOrDefault(x => objectAttributes.ContainsKey(x));
                        while (!string.IsNullOrEmpty(objClass)) {
                            if (!objectAttributes.TryGetValue(objClass, out var attrs)) {
                                break;
                            }
                            result.UnionWith(attrs);
                            if (!inheritance.TryGetValue(objClass, out objClass)) {
                                break;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Flattens nested group membership into a map from each group DN to every user DN
        /// reachable through its members and nested groups; groups that reach no user are left out.
        /// Members that are neither a known user DN nor a known group DN are dropped first. The map
        /// ignores case on group DNs, while the user and group DN sets match case-sensitively.
        /// </summary>
        static IDictionary<string, ISet<string>> ExpandMembers(IEnumerable<IKSEntity> users, IEnumerable<IKSMembers> groups)
        {
            var userDNs = new HashSet<string>(users.Select(x => x.DNPath));
            var groupDNs = new HashSet<string>(groups.Select(x => x.DNPath));

            var allMembers = new Dictionary<string, ISet<string>>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var grp in groups) {
                if (grp.Members.Count > 0) {
                    var members = new HashSet<string>(grp.Members.Where(x => userDNs.Contains(x) || groupDNs.Contains(x)));
                    allMembers[grp.DNPath] = members;
                }
            }

            var remainingGroups = new List<string>();
            var visitedGroups = new HashSet<string>();

            // For each group, newly found nested groups are appended to remainingGroups while the
            // loop runs over it, and visitedGroups stops cycles such as A containing B and B
            // containing A. Users found are added directly to the group's own set, so a group
            // processed later that nests an earlier one reads that earlier, already expanded set.
            // With G1 = {G2} and G2 = {U1}, G1's walk visits G2 and adds U1, giving {G2, U1}.
            foreach (var groupDN in allMembers.Keys.ToArray()) {
                remainingGroups.Clear();
                remainingGroups.AddRange(allMembers[groupDN].Where(x => groupDNs.Contains(x)));
                if (remainingGroups.Count == 0) {
                    continue;
                }

                visitedGroups.Clear();
                visitedGroups.Add(groupDN);
                var userOrGroupSet = allMembers[groupDN];
                for (var i = 0; i < remainingGroups.Count; i++) {
                    var nextGroupDN = remainingGroups[i];
                    if (visitedGroups.Contains(nextGroupDN)) {
                        continue;
                    }

                    visitedGroups.Add(nextGroupDN);
                    if (!allMembers.TryGetValue(nextGroupDN, out var nextMembers)) {
                        continue;
                    }

                    foreach (var next in nextMembers) {
                        if (userOrGroupSet.Contains(next)) {
                            continue;
                        }

                        if (userDNs.Contains(next)) {
                            userOrGroupSet.Add(next);
                        }
                        else if (groupDNs.Contains(next)) {
                            remainingGroups.Add(next);
                        }
                    }
                }
            }

            // Group DNs are removed from each set so that only users remain; in the example, G1
            // ends as {U1}, and a group whose walk found no user is removed from the map.
            foreach (var groupDN in allMembers.Keys.ToArray()) {
                if (!allMembers.TryGetValue(groupDN, out var members)) {
                    continue;
                }
                members.IntersectWith(userDNs);
                if (members.Count == 0) {
                    allMembers.Remove(groupDN);
                }
            }

            return allMembers;
        }

        const string EntityQueryFormatSimple = "(&(objectClass=user)(objectCategory=person))";
        /// <summary>
        /// Filter for the all-groups query that LDAPUserQuery runs to expand nested membership on
        /// Active Directory.
        /// </summary>
        const string EntityQueryFormatGroup = "(objectClass=group)";

        static void QueryEntityAttribute(this ServiceSettings settings, string entityDN, string attribute)
        {
            var lParams = settings.GetLdapConnectionParameters();
            lParams.Host = settings.LDAPHost;
            using (var ldap = GetLdapConnection(lParams)) {
                ldap.Timeout = TimeSpan.FromSeconds(10);
                ldap.BindLdapConnection(settings.GetLdapBindParameters());

                var search = new SearchRequest(entityDN, (string)null, SearchScope.Base, attribute);
                var response = (SearchResponse)ldap.SendRequest(search);
                if (response != null && response.ResultCode == ResultCode.Success) {
                    for (var i = 0; i < response.Entries.Count; i++) {
                        var entry = response.Entries[i];
                    }
                }
            }
        }

        /// <summary>
        /// Describes one AdEntityQuery run. FilterFunc gives the LDAP filter for a domain, and a
        /// null or blank filter skips that domain. ExtraProperties adds attributes to request,
        /// ExtraSetter copies returned attributes into the entity, and QueryRootNode searches from
        /// the domain DN even when a TopLevelNode is set.
        /// </summary>
        private class EntityQueryParameters<T> where T: class, IKSEntity, new()
        {
            public Func<KSDomain, string> FilterFunc { get; set; }
            public IEnumerable<string> ExtraProperties { get; set; }
            public Action<T, IDictionary<string, DirectoryAttribute>> ExtraSetter { get; set; }
            public bool QueryRootNode { get; set; }
        }

        /// <summary>
        /// Runs a paged subtree search for each configured domain and builds one T per returned
        /// entry, keeping only entries for which an identifier was read. The identifier attributes
        /// and objectClass are always requested. The identifiers are consumed here, and every other
        /// returned attribute, objectClass included, goes to ExtraSetter. A missing FilterFunc
        /// returns an empty sequence without contacting any server.
        /// </summary>
        private static IEnumerable<T> AdEntityQuery<T>(this ServiceSettings settings, EntityQueryParameters<T> parameters) where T : class, IKSEntity, new()
        {
            if (parameters.FilterFunc == null) {
                return Enumerable.Empty<T>();
            }

            var result = new List<T>();
            var properties = new HashSet<string>();
            properties.UnionWith(new[] {"entryUUID", "objectGuid", "objectClass"});
            if (parameters.ExtraProperties != null) {
                properties.UnionWith(parameters.ExtraProperties);
            }

            // The loop runs over an array copy of the configured domains.
            foreach (KSDomain domain in settings.Domains.ToArray()) {
                var filter = parameters.FilterFunc(domain);
                if (filter == null) {
                    continue;
                }

                // Control characters such as tabs and line breaks are stripped from the filter,
                // and a filter left empty skips the domain.
                filter = filter.RemoveControlChars().Trim();
                if (string.IsNullOrEmpty(filter)) {
                    continue;
                }

                var lParams = settings.GetLdapConnectionParameters();
                // OpenLDAP, forest export and global catalog modes all use the configured host;
                // otherwise each domain is searched on a server reached by its own DomainName.
                lParams.Host = settings.IsOpenLDAP || settings.ExportForest || settings.UseGC ? settings.LDAPHost : domain.DomainName;
                using (var ldap = GetLdapConnection(lParams)) {
                    ldap.Timeout = TimeSpan.FromSeconds(10);
                    ldap.BindLdapConnection(settings.GetLdapBindParameters());

                    // Pages hold 100 entries; the same control object is reused, and its cookie is
                    // updated after each page.
                    var pageControl = new PageResultRequestControl(100);
                    var responseControl = default(PageResultResponseControl);

                    // Search base: the empty base for a forest export; otherwise the domain DN
                    // when no TopLevelNode is set or QueryRootNode asks for it, and the
                    // TopLevelNode in all other cases.
                    var currentSuffix = settings.ExportForest
                            ? ""
                            : string.IsNullOrEmpty(domain.TopLevelNode) || parameters.QueryRootNode
                                ? domain.DNPath
                                : domain.TopLevelNode;

                    var search = new SearchRequest(currentSuffix, filter, SearchScope.Subtree, properties.ToArray());
                    search.Controls.Add(pageControl);
                    // DomainScope asks the server not to return referrals to other domains for
                    // this search.
                    search.Controls.Add(new SearchOptionsControl(SearchOption.DomainScope));
                    // Reused for every entry and cleared before refilling, so setters must read
                    // from the dictionary during the call and not keep it.
                    var extraAttributes = new Dictionary<string, DirectoryAttribute>(StringComparer.InvariantCultureIgnoreCase);

                    while (true) {
                        var response = (SearchResponse)ldap.SendRequest(search);
                        if (response != null && response.ResultCode == ResultCode.Success) {
                            for (var i = 0; i < response.Entries.Count; i++) {
                                var entry = response.Entries[i];
                                var entity = new T {DNPath = entry.DistinguishedName};

                                extraAttributes.Clear();
                                var attributeNames = entry.Attributes.AttributeNames;
                                foreach (string attrName in attributeNames) {
                                    var attr = entry.Attributes[attrName];
                                    if (attr.Count <= 0) {
                                        continue;
                                    }

                                    if (attrName.Equals("objectGuid", StringComparison.InvariantCultureIgnoreCase) ||
                                        attrName.Equals("entryUUID", StringComparison.InvariantCultureIgnoreCase)) {
                                        // Values are read as bytes: 16 bytes become a GUID string,
                                        // and any other length is stored as dash-separated hex
                                        // pairs, so a three-byte value 0A 1B 2C becomes 0A-1B-2C.
                                        if (attr.GetValues(typeof(byte[])).Cast<byte[]>().FirstOrDefault() is byte[] objectGuidBinary) {
                                            if (objectGuidBinary.Length == 16) {
                                                entity.ADGUID = new Guid(objectGuidBinary).ToString();
                                            }
                                            else {
                                                entity.ADGUID = BitConverter.ToString(objectGuidBinary);
                                            }
                                        }
                                    }
                                    else {
                                        extraAttributes[attrName] = attr;
                                    }
                                }

                                // The setter runs only when at least one non-identifier attribute
                                // came back.
                                if (extraAttributes.Count > 0) {
                                    parameters.ExtraSetter?.Invoke(entity, extraAttributes);
                                    // An entity that reports further attribute ranges gets a base
                                    // search for each pending range in turn. Each response goes to
                                    // the same setter, which appends members and may store the
                                    // next range, e.g. member;range=1500-* after a first slice
                                    // ending at 1499.
                                    var nextAttr = entity as IAttributeRanges;
                                    if (nextAttr != null) {
                                        while (nextAttr.HasAttributeRanges) {
                                            string next = nextAttr.NextAttribute();
                                            if (string.IsNullOrEmpty(next)) {
                                                break;
                                            }

                                            using (var ldap2 = GetLdapConnection(lParams)) {
                                                ldap2.Timeout = TimeSpan.FromSeconds(10);
                                                ldap2.BindLdapConnection(settings.GetLdapBindParameters());

                                                var search2 = new SearchRequest(entity.DNPath, (string)null, SearchScope.Base, next);
                                                var response2 = (SearchResponse)ldap.SendRequest(search2);
                                                if (response2 != null && response2.ResultCode == ResultCode.Success && response2.Entries.Count > 0) {
                                                    var entry2 = response2.Entries[0];
                                                    extraAttributes.Clear();
                                                    attributeNames = entry2.Attributes.AttributeNames;
                                                    foreach (string attrName in attributeNames) {
                                                        var attr = entry2.Attributes[attrName];
                                                        if (attr.Count > 0) {
                                                            extraAttributes[attrName] = attr;
                                                        }
                                                    }

                                                    parameters.ExtraSetter?.Invoke(entity, extraAttributes);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Entries without an identifier are dropped here, after the
                                // setters have run.
                                if (!string.IsNullOrEmpty(entity.ADGUID)) {
                                    // In global catalog mode, when the search base is the domain
                                    // DN, entries whose DN does not end with that DN are skipped.
                                    // So are entries whose remainder ends in a DC= component: with
                                    // suffix DC=corp,DC=com, the DN CN=U,DC=child,DC=corp,DC=com
                                    // leaves CN=U,DC=child, whose last part DC=child causes a
                                    // skip.
                                    if (settings.UseGC && !settings.ExportForest && string.Compare(currentSuffix, domain.DNPath, StringComparison.OrdinalIgnoreCase) == 0) {
                                        if (!entity.DNPath.EndsWith(currentSuffix, StringComparison.InvariantCultureIgnoreCase)) {
                                            continue;
                                        }

                                        var s = entity.DNPath.Substring(0, entity.DNPath.Length - currentSuffix.Length);
                                        s = s.TrimEnd();
                                        s = s.TrimEnd(',');
                                        if (!string.IsNullOrEmpty(s)) {
                                            var lastPart = ParseDistinguishedName(s).LastOrDefault();
                                            if (!string.IsNullOrEmpty(lastPart) &&
                                                lastPart.StartsWith("DC=", StringComparison.InvariantCultureIgnoreCase)) {
                                                continue;
                                            }
                                        }
                                    }

                                    result.Add(entity);
                                }
                            }
                        }

                        // Paging ends when the response has no controls, no cookie or an empty
                        // cookie; otherwise the cookie is copied into the request and the same
                        // search is sent again for the next page.
                        if (response.Controls == null || response.Controls.Length == 0) {
                            break;
                        }

                        responseControl = (PageResultResponseControl)response.Controls[0];

                        if (responseControl.Cookie == null) {
                            break;
                        }

                        if (responseControl.Cookie.Length == 0) {
                            // End of search
                            break;
                        }

                        pageControl.Cookie = responseControl.Cookie;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fills a team or generic group. The name starts as the value of the first DN component
        /// when that is a CN= part and is replaced by any returned name or cn attribute. Member DNs
        /// from member, uniqueMember or a member range slice are appended, memberUid values become
        /// uid=&lt;value&gt; entries that LDAPUserQuery later maps to user DNs, and a partial range
        /// stores the next range to fetch.
        /// </summary>
        static void SetTeamExtraProperties(this AdGroup team, IDictionary<string, DirectoryAttribute> extraAttributes)
        {
            // Only the first DN component is examined, since both branches break after it, so
            // OU=x,CN=y yields no name from the DN.
            foreach (var part in ParseDistinguishedName(team.DNPath)) {
                if (!part.StartsWith(CNPrefix, StringComparison.InvariantCultureIgnoreCase)) {
                    break;
                }

                team.Name = part.Substring(CNPrefix.Length);
                break;
            }

            // When both name and cn are returned, the one enumerated last sets the name.
            foreach (var attrName in extraAttributes.Keys) {
                var attr = extraAttributes[attrName];
                if (attrName.Equals("name", StringComparison.InvariantCultureIgnoreCase) ||
                    attrName.Equals("cn", StringComparison.InvariantCultureIgnoreCase)) {
                    team.Name = attr[0].ToString();
                }
                else if (attrName.StartsWith("member;range=", StringComparison.InvariantCultureIgnoreCase)
                         || attrName.Equals("member", StringComparison.InvariantCultureIgnoreCase)
                         || attrName.Equals("uniqueMember", StringComparison.InvariantCultureIgnoreCase)) {
                    for (int j = 0; j < attr.Count; j++) {
                        var memberDN = attr[j];
                        team.Members.Add(memberDN.ToString());
                    }
                    if (attrName.StartsWith("member;range=", StringComparison.InvariantCultureIgnoreCase)) {
                        var m = RangePattern.Match(attrName);
                        // A high bound of * means this was the final slice; a number n makes the
                        // next request start at n + 1, e.g. member;range=0-1499 gives
                        // member;range=1500-*.
                        if (m.Success && m.Groups[3].Value != "*" && int.TryParse(m.Groups[3].Value, out var rangeHigh)) {
                            team.NextMemberRange = $"{m.Groups[1].Value};range={rangeHigh + 1}-*";
                        }
                    }
                }
                else if (attrName.Equals("memberUid", StringComparison.InvariantCultureIgnoreCase)) {
                    for (int j = 0; j < attr.Count; j++) {
                        var uid = attr[j];
                        // The lowercase uid= prefix matches the pattern LDAPUserQuery uses to swap
                        // these entries for user DNs.
                        team.Members.Add("uid=" + uid.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Groups matched by each domain's TeamFilter, filled by SetTeamExtraProperties.
        /// </summary>
        public static IEnumerable<AdGroup> AdTeamQuery(this ServiceSettings settings)
        {
            var queryParameters = new EntityQueryParameters<AdGroup>
            {
                FilterFunc = (d) => d.TeamFilter,
                ExtraProperties = new[] { "cn", "name", "member", "uniqueMember", "memberUid" },
                ExtraSetter = SetTeamExtraProperties
            };
            return AdEntityQuery(settings, queryParameters);
        }

        /// <summary>
        /// Works like the team setter, except that the DN-derived name is applied only while Name
        /// is empty. A name taken from name or cn therefore survives when the setter runs again for
        /// a later member range that carries no name attributes.
        /// </summary>
        static void SetRoleExtraProperties(this AdGroup role, IDictionary<string, DirectoryAttribute> extraAttributes)
        {
            if (string.IsNullOrEmpty(role.Name)) {
                foreach (var part in ParseDistinguishedName(role.DNPath)) {
                    if (!part.StartsWith(CNPrefix, StringComparison.InvariantCultureIgnoreCase)) {
                        break;
                    }

                    role.Name = part.Substring(CNPrefix.Length);
                    break;
                }
            }


            foreach (var attrName in extraAttributes.Keys) {
                var attr = extraAttributes[attrName];
                if (attrName.Equals("name", StringComparison.InvariantCultureIgnoreCase) ||
                    attrName.Equals("cn", StringComparison.InvariantCultureIgnoreCase)) {
                    role.Name = attr[0].ToString();
                }
                else if (attrName.StartsWith("member;range=", StringComparison.InvariantCultureIgnoreCase)
                         || attrName.Equals("member", StringComparison.InvariantCultureIgnoreCase)
                         || attrName.Equals("uniqueMember", StringComparison.InvariantCultureIgnoreCase)) {
                    for (int j = 0; j < attr.Count; j++) {
                        var memberDN = attr[j];
                        role.Members.Add(memberDN.ToString());
                    }
                    if (attrName.StartsWith("member;range=", StringComparison.InvariantCultureIgnoreCase)) {
                        var m = RangePattern.Match(attrName);
                        if (m.Success && m.Groups[3].Value != "*" && int.TryParse(m.Groups[3].Value, out var rangeHigh)) {
                            role.NextMemberRange = $"{m.Groups[1].Value};range={rangeHigh + 1}-*";
                        }
                    }
                }
                else if (attrName.Equals("memberUid", StringComparison.InvariantCultureIgnoreCase)) {
                    for (int j = 0; j < attr.Count; j++) {
                        var uid = attr[j];
                        role.Members.Add("uid=" + uid.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Roles use each domain's RoleFilter and request the same attributes as teams.
        /// </summary>
        public static IEnumerable<AdGroup> AdRoleQuery(this ServiceSettings settings)
        {
            var queryParameters = new EntityQueryParameters<AdGroup>
            {
                FilterFunc = d => d.RoleFilter,
                ExtraProperties = new[] { "name", "cn", "member", "uniqueMember", "memberUid" },
                ExtraSetter = SetRoleExtraProperties
            };
            return AdEntityQuery(settings, queryParameters);
        }

        /// <summary>
        /// Queries users with each domain's UserFilter. The attribute that holds e-mail comes from
        /// the ADAttributes entry named EMail and is requested in addition to a fixed attribute
        /// set; without that entry, Email stays unset.
        /// </summary>
        public static IEnumerable<AdUser> AdUserQuery(this ServiceSettings settings)
        {
            string mailProperty = null;
            var mailAttr = settings.ADAttributes.FirstOrDefault(a => a.Attribute == "EMail");
            if (mailAttr != null && !string.IsNullOrEmpty(mailAttr.Value)) {
                mailProperty = mailAttr.Value.Trim();
            }

            var properties = new HashSet<string>(new[] { "samaccountname", "uid", "sn", "cn", "givenName", "UserAccountControl", "accountExpires", "shadowExpire", "pwdAccountLockedTime",
                    "memberOf" });
            if (!string.IsNullOrEmpty(mailProperty)) {
                properties.Add(mailProperty);
            }

            var queryParameters = new EntityQueryParameters<AdUser>
            {
                FilterFunc = d => d.UserFilter,
                ExtraProperties = properties,
                ExtraSetter = (user, extraAttributes) =>
                {
                    // objectClass is always requested by AdEntityQuery and reaches this setter, so
                    // its values are collected to decide below whether uid is kept.
                    var objectClasses = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var attrName in extraAttributes.Keys) {
                        var attr = extraAttributes[attrName];
                        if (string.Compare(attrName, "objectClass", StringComparison.OrdinalIgnoreCase) == 0) {
                            objectClasses.UnionWith(attr.GetValues(typeof(string)).Select(x => x.ToString()));
                        }
                        else if (string.Compare(attrName, "samaccountname", StringComparison.OrdinalIgnoreCase) == 0) {
                            user.SamAcctName = attr[0].ToString();
                        }
                        else if (string.Compare(attrName, "givenname", StringComparison.OrdinalIgnoreCase) == 0) {
                            user.Firstname = attr[0].ToString();
                        }
                        else if (string.Compare(attrName, "sn", StringComparison.OrdinalIgnoreCase) == 0) {
                            user.Lastname = attr[0].ToString();
                        }
                        else if (string.Compare(attrName, "cn", StringComparison.OrdinalIgnoreCase) == 0) {
                            user.CommonName = attr[0].ToString();
                        }
                        else if (string.Compare(attrName, "UserAccountControl", StringComparison.OrdinalIgnoreCase) == 0) {
                            if (attr[0] is IConvertible codeConvertible) {
                                // The value-2 bit of UserAccountControl sets IsDisabled; for
                                // example, 514 = 512 + 2 is disabled and 512 is not. The value is
                                // converted using the current culture.
                                var code = codeConvertible.ToUInt32(CultureInfo.CurrentCulture);
                                user.IsDisabled = (code & 2u) != 0;
                            }
                        }
                        else if (string.Compare(attrName, mailProperty, StringComparison.OrdinalIgnoreCase) == 0) {
                            // This branch matches only when a mail attribute was configured; with
                            // mailProperty null, the comparison never returns zero for a returned
                            // attribute name.
                            user.Email = attr[0].ToString();
                        }
                        else if (string.Compare(attrName, "accountExpires", StringComparison.OrdinalIgnoreCase) == 0) {
                            if (attr[0] is IAdsLargeInteger largeInteger) {
                                // The HighPart check skips 0 and the MaxValue check skips
                                // Int64.MaxValue, the values Active Directory uses for accounts
                                // that never expire; AccountExpires then stays null.
                                if (largeInteger.HighPart > 0) {
                                    // The IAdsLargeInteger value is rebuilt as a 64-bit file time,
                                    // with LowPart cast to uint so its sign does not spill into
                                    // the high half; HighPart 1 and LowPart -1 give 4294967296 +
                                    // 4294967295 = 8589934591.
                                    var fileTime = (((long)largeInteger.HighPart) << 32) + (uint)largeInteger.LowPart;
                                    if (fileTime < Int64.MaxValue) {
                                        user.AccountExpires = DateTime.FromFileTime(fileTime);
                                    }
                                }
                            }
                            else if (long.TryParse(attr[0].ToString(), out var expires) && expires > 0 && expires < Int64.MaxValue) {
                                // A textual value is parsed the same way, with 0 and
                                // Int64.MaxValue ignored; DateTime.FromFileTime yields local time,
                                // which LDAPUserQuery compares against DateTime.Now.
                                user.AccountExpires = DateTime.FromFileTime(expires);
                            }
                        }
                        else if (string.Compare(attrName, "pwdAccountLockedTime", true) == 0) {
                            // Any non-empty pwdAccountLockedTime marks the account as disabled.
                            if (!string.IsNullOrEmpty(attr[0].ToString())) {
                                user.IsDisabled = true;
                            }
                        }
                        else if (string.Compare(attrName, "shadowExpire", true) == 0) {
                            var value = attr[0];
                            // shadowExpire counts days since the Unix epoch, so it is scaled by
                            // 86400 seconds and 1000 milliseconds: 19000 days becomes
                            // 1641600000000 ms. The long literals keep the product from
                            // overflowing int.
                            if (int.TryParse(value.ToString(), out var i) && i > 0) {
                                user.AccountExpires = KeeperSecurity.Utils.DateTimeOffsetExtensions.FromUnixTimeMilliseconds(i * 86400L * 1000L).DateTime;
                            }
                        }
                        else if (attrName.Equals("uid", StringComparison.InvariantCultureIgnoreCase)) {
                            user.Uid = attr[0].ToString();
                        }
                        else if (attrName.Equals("memberOf", StringComparison.InvariantCultureIgnoreCase)) {
                            foreach (var memberDN in attr) {
                                user.MemberOf.Add(memberDN.ToString());
                            }
                        }
                    }

                    // uid is kept only when objectClass includes posixAccount; other entries lose
                    // it and so take no part in uid-based member matching.
                    if (!string.IsNullOrEmpty(user.Uid) && !objectClasses.Contains("posixAccount")) {
                        user.Uid = null;
                    }
                }
            };
            return AdEntityQuery(settings, queryParameters);
        }

        /// <summary>
        /// Attributes requested for tree nodes and tried, in this order, as the node's display
        /// name.
        /// </summary>
        static string[] NodeNameAttributes = new[] { "name", "ou", "o", "dc" };

        /// <summary>
        /// Names the node from its first DN component's value, e.g. OU=Sales,DC=corp gives Sales.
        /// The first listed attribute that was returned and is single-valued then overrides it; a
        /// multi-valued one is used only when no name was found, and the last value of that
        /// attribute is taken.
        /// </summary>
        static void SetNodeExtraProperties(this TreeNode node, IDictionary<string, DirectoryAttribute> extraAttributes)
        {
            foreach (var part in ParseDistinguishedName(node.DNPath)) {
                if (string.IsNullOrEmpty(part)) {
                    break;
                }

                var index = part.IndexOf('=');
                if (index <= 0) {
                    break;
                }

                node.Name = part.Substring(index + 1);
                break;
            }

            foreach (var attrName in NodeNameAttributes) {
                if (extraAttributes.ContainsKey(attrName)) {
                    var attr = extraAttributes[attrName];
                    if (attr.Count == 1 || string.IsNullOrEmpty(node.Name)) {
                        node.Name = attr[attr.Count - 1].ToString();
                        break;
                    }
                }
            }
        }

        public static IEnumerable<TreeNode> AdNodeQuery(this ServiceSettings settings)
        {
            var queryParameters = new EntityQueryParameters<TreeNode>
            {
                FilterFunc = d => d.NodeFilter,
                ExtraProperties = NodeNameAttributes,
                ExtraSetter = SetNodeExtraProperties
            };
            return AdEntityQuery(settings, queryParameters);
        }

        /// <summary>
        /// Builds the container tree. Nodes from AdNodeQuery are de-duplicated by DN and synthetic
        /// nodes are added for domains. Each node is attached to the node or domain named by its
        /// parent DN, and the result is the depth-first list of everything reachable from the root
        /// DNs. Nodes whose chain never reaches a root are left out of ResultList.
        /// </summary>
        public static ADQueryResult QueryADTree(this ServiceSettings settings)
        {
            List<TreeNode> nodeList = settings.AdNodeQuery().ToList();

            // The map ignores case on DNs, and a later node with the same DN replaces the earlier
            // one.
            var nodeDnMap = new Dictionary<string, TreeNode>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var node in nodeList)
            {
                nodeDnMap[node.DNPath] = node;
            }
            nodeList = nodeDnMap.Values.ToList();

            var domainDnMap = new Dictionary<string, TreeNode>(StringComparer.InvariantCultureIgnoreCase);
            var rootNodeDns = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            // In forest export, domains come from QueryDomains. The flagged forest root becomes
            // the single root, with every other domain as its child; when no domain is flagged,
            // each domain becomes a root of its own.
            if (settings.ExportForest) {
                var allDomains = settings.QueryDomains().ToArray();
                var forestRoot = allDomains.FirstOrDefault(x => x.IsForestRoot);
                TreeNode forestRootNode = null;
                if (forestRoot != null) {
                    forestRootNode = new TreeNode
                    {
                        ADGUID = forestRoot.ADGUID,
                        DNPath = forestRoot.DNPath,
                        Name = forestRoot.DomainName,
                        Children = new List<TreeNode>()
                    };
                    if (domainDnMap.ContainsKey(forestRoot.DNPath)) {
                        System.Diagnostics.Trace.WriteLine($"Duplicated forest root: {forestRoot.DNPath}. Export Forest: True");
                    }
                    domainDnMap[forestRoot.DNPath] = forestRootNode;
                    rootNodeDns.Add(forestRoot.DNPath);
                }

                foreach (var domain in allDomains) {
                    if (domain == forestRoot) continue;

                    var domainNode = new TreeNode
                    {
                        ADGUID = domain.ADGUID,
                        DNPath = domain.DNPath,
                        Name = domain.DomainName,
                        Children = new List<TreeNode>()
                    };

                    if (forestRootNode != null) {
                        domainNode.ParentGUID = forestRootNode.ADGUID;
                        forestRootNode.Children.Add(domainNode);
                    }
                    else {
                        rootNodeDns.Add(domain.DNPath);
                    }

                    // A domain DN seen twice is traced, and the later node replaces the earlier
                    // one.
                    if (domainDnMap.ContainsKey(domain.DNPath)) {
                        System.Diagnostics.Trace.WriteLine($"Duplicated domain: {domain.DNPath}. Export Forest: True");
                    }
                    domainDnMap[domain.DNPath] = domainNode;
                }
            }
            else {
                // Otherwise each configured domain contributes a root DN: its TopLevelNode
                // normalised by AdjustDistinguishedName, or its domain DN. A synthetic domain node
                // is created only when the node query did not already return the domain object
                // itself.
                foreach (var domain in settings.Domains) {
                    if (!string.IsNullOrEmpty(domain.TopLevelNode)) {
                        rootNodeDns.Add(domain.TopLevelNode.AdjustDistinguishedName());
                    }
                    else {
                        rootNodeDns.Add(domain.DNPath);
                        if (!nodeDnMap.ContainsKey(domain.DNPath)) {
                            var rootNode = new TreeNode
                            {
                                ADGUID = domain.DomainGuid,
                                DNPath = domain.DNPath,
                                Name = domain.DomainName,
                                Children = new List<TreeNode>()
                            };
                            if (domainDnMap.ContainsKey(domain.DNPath)) {
                                System.Diagnostics.Trace.WriteLine($"Duplicated domain: {domain.DNPath}. Export Forest: False");
                            }
                            domainDnMap[domain.DNPath] = rootNode;
                        }
                    }
                }
            }

            // Parents are found by DN, first among queried nodes and then among domain nodes, so a
            // container directly under a domain attaches to the synthetic domain node. Nodes with
            // no known parent stay unattached and appear in the result only if they are roots
            // themselves.
            foreach (var node in nodeList) {
                var parentDN = GetParentDNPath(node.DNPath);
                if (!nodeDnMap.TryGetValue(parentDN, out var parentNode)) {
                    domainDnMap.TryGetValue(parentDN, out parentNode);
                }
                if (parentNode != null) {
                    node.ParentGUID = parentNode.ADGUID;
                    if (parentNode.Children == null) {
                        parentNode.Children = new List<TreeNode>();
                    }
                    parentNode.Children.Add(node);
                }
            }
            // Domain nodes join the list so that roots can be chosen from them as well.
            if (domainDnMap.Count > 0) {
                nodeList.AddRange(domainDnMap.Values);
            }
            // Roots are chosen by DN and get an empty ParentGUID. The list is then rebuilt in
            // depth-first preorder from them, which both orders the output and drops unreachable
            // nodes.
            var roots = nodeList.Where(x => rootNodeDns.Contains(x.DNPath)).ToArray();
            nodeList.Clear();
            foreach (var node in roots) {
                node.ParentGUID = "";
                AddNodeWithAllChildren(node);
            }

            void AddNodeWithAllChildren(TreeNode node)
            {
                nodeList.Add(node);
                if (node.Children != null) {
                    foreach (var child in node.Children) {
                        AddNodeWithAllChildren(child);
                    }
                }
            }

            // Children are sorted by name, ignoring case, after flattening; ResultList keeps the
            // unsorted preorder while each Children list ends up sorted.
            foreach (var item in nodeList) {
                if (item.Children?.Count > 1) {
                    item.Children.Sort((x, y) => string.Compare(x.Name, y.Name, true));
                }
            }

            return new ADQueryResult {
                Success = true,
                ResultList = nodeList.Cast<object>().ToList()
            };
        }

        /// <summary>
        /// Keeps named roles whose parent DN is one of the given nodes and turns them into KSRole
        /// entries parented to that node's GUID; a role in a container that was not exported is
        /// dropped.
        /// </summary>
        public static ADQueryResult LDAPRoleQuery(this ServiceSettings settings, IEnumerable<TreeNode> nodes)
        {
            var r = settings.AdRoleQuery().Where(x => !string.IsNullOrEmpty(x.Name)).ToList();

            var nodeLookup = nodes.CreateEntityDNPathLookup();
            var result = new List<KSRole>();
            foreach (var role in r) {
                var parentDN = GetParentDNPath(role.DNPath);
                if (!nodeLookup.TryGetValue(parentDN, out var node)) {
                    continue;
                }
                var x = new KSRole
                {
                    ADGUID = role.ADGUID,
                    ParentGUID = node.ADGUID,
                    DNPath = role.DNPath,
                    Name = role.Name,
                    Members = role.Members
                };
                result.Add(x);
            }

            return new ADQueryResult
            {
                Success = true,
                ResultList = result.Cast<object>().ToList()
            };
        }

        /// <summary>
        /// Same filtering as LDAPRoleQuery, applied to teams from AdTeamQuery.
        /// </summary>
        public static ADQueryResult LDAPTeamQuery(this ServiceSettings settings, IEnumerable<TreeNode> nodes)
        {
            var t = settings.AdTeamQuery().Where(x => !string.IsNullOrEmpty(x.Name)).ToList();

            var nodeLookup = nodes.CreateEntityDNPathLookup();
            var result = new List<KSTeam>();
            foreach (var team in t) {
                var parentDN = GetParentDNPath(team.DNPath);
                if (!nodeLookup.TryGetValue(parentDN, out var node)) {
                    continue;
                }
                var x = new KSTeam
                {
                    ADGUID = team.ADGUID,
                    DNPath = team.DNPath,
                    ParentGUID = node.ADGUID,
                    Name = team.Name,
                    Members = team.Members
                };
                result.Add(x);
            }

            return new ADQueryResult
            {
                Success = true,
                ResultList = result.Cast<object>().ToList()
            };
        }

        /// <summary>
        /// Turns queried users into KSUser entries under their parent node and assigns role and
        /// team membership in three ways: direct memberOf links, uid=&lt;value&gt; members
        /// rewritten to user DNs, and a walk through nested groups built by ExpandMembers. Users
        /// are returned only when they have a parent GUID and a non-empty DisplayName.
        /// </summary>
        public static ADQueryResult LDAPUserQuery(this ServiceSettings settings, IEnumerable<TreeNode> nodes, IEnumerable<KSRole> roles, IEnumerable<KSTeam> teams)
        {
            var nodeLookup = nodes.CreateEntityDNPathLookup();
            var roleLookup = roles.CreateEntityDNPathLookup();
            var teamLookup = teams.CreateEntityDNPathLookup();

            var uniqueUIDs = new Dictionary<string, KSUser>(StringComparer.InvariantCultureIgnoreCase);

            var ksUsers = new Dictionary<string, KSUser>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var x in settings.AdUserQuery()) {
                var userDN = x.DNPath;
                // The first entry for a DN wins, and DNs compare without case, so a repeat in
                // another domain's results is ignored.
                if (ksUsers.ContainsKey(userDN))
                    continue;
                var parentDN = GetParentDNPath(x.DNPath);
                // A user whose container is not among the exported nodes is skipped.
                if (!nodeLookup.TryGetValue(parentDN, out var node)) {
                    continue;
                }

                // Email is trimmed and never null, because a missing value becomes an empty
                // string.
                var u = new KSUser
                {
                    ADGUID = x.ADGUID,
                    DNPath = x.DNPath,
                    ParentGUID = node.ADGUID,
                    Email = (x.Email ?? "").Trim(),
                    SamAcctName = x.SamAcctName,
                    Firstname = x.Firstname,
                    Lastname = x.Lastname,
                    IsDisabled = x.IsDisabled,
                    Status = x.Status
                };

                // An enabled account whose expiry lies before the current local time is reported
                // as disabled.
                if (!u.IsDisabled) {
                    if (x.AccountExpires != null) {
                        if (x.AccountExpires.Value.CompareTo(DateTime.Now) < 0) {
                            u.IsDisabled = true;
                        }
                    }
                }

                // memberOf DNs give direct membership in the roles and teams known by DN.
                foreach (var grpDN in x.MemberOf) {
                    if (roleLookup.TryGetValue(grpDN, out var r)) {
                        u.MemberOfRole.Add(r.ADGUID);
                    }
                    if (teamLookup.TryGetValue(grpDN, out var t)) {
                        u.MemberOfTeam.Add(t.ADGUID);
                    }
                }

                ksUsers.Add(userDN, u);

                // The first user with a given uid keeps it; later duplicates are traced and cannot
                // be reached through uid members.
                if (!string.IsNullOrEmpty(x.Uid)) {
                    if (!uniqueUIDs.ContainsKey(x.Uid)) {
                        uniqueUIDs.Add(x.Uid, u);
                    }
                    else {
                        System.Diagnostics.Trace.WriteLine($"Duplicated user with UID ({x.Uid})");
                    }
                }
            }

            // Matches a member entry that is only uid=<value>, with no comma or whitespace in the
            // value (e.g. uid=u1), and replaces it with that user's DN so that the walk below
            // finds the user by DN.
            var uidPattern = new Regex("^uid=([^,^\\s]+)$");
            foreach (var entity in roleLookup.Values.Cast<IKSMembers>().Concat(teamLookup.Values.Cast<IKSMembers>())) {
                if (entity.Members != null) {
                    for (var i = 0; i < entity.Members.Count; i++) {
                        // Replace uid=<user> with user DN path
                        var memberDN = entity.Members[i];
                        var m = uidPattern.Match(memberDN);
                        if (m.Success && uniqueUIDs.TryGetValue(m.Groups[1].Value, out var user)) {
                            entity.Members[i] = user.DNPath;
                        }
                    }
                }
            }

            IDictionary<string, ISet<string>> userGroupMap = null;
            try
            {
                // OpenLDAP expands only over the given roles and teams. Active Directory queries
                // every group under each domain DN, so groups lying between a role or team and its
                // users can also be followed.
                if (settings.IsOpenLDAP)
                {
                    userGroupMap = ExpandMembers(ksUsers.Values, roles.Cast<IKSMembers>().Concat(teams.Cast<IKSMembers>()));
                }
                else
                {
                    var allGroups =
                        from x in settings.AdEntityQuery(new EntityQueryParameters<AdGroup> {
                            FilterFunc = d => EntityQueryFormatGroup,
                            ExtraProperties = new[] { "cn", "name", "member" },
                            ExtraSetter = SetTeamExtraProperties,
                            QueryRootNode = true
                        })
                        where x.Members.Count > 0 select x;
                    userGroupMap = ExpandMembers(ksUsers.Values, allGroups.ToList());
                }
            }
            catch (Exception)
            {
                // If expansion fails, the map is empty and only direct membership is counted.
                userGroupMap = new Dictionary<string, ISet<string>>();
            }

            // Each role's members are walked breadth-first. A user DN gets the role, and an entry
            // equal to a known uid value gets it too. A group DN is replaced by its expanded user
            // set from userGroupMap, and visited stops any entry from being handled twice.
            var visited = new HashSet<string>();
            var remaining = new List<string>();
            foreach (var r in roles) {
                if (r.Members != null) {
                    visited.Clear();
                    remaining.Clear();
                    remaining.AddRange(r.Members);
                    for (int i = 0; i < remaining.Count; i++) {
                        var entityDN = remaining[i];
                        if (visited.Contains(entityDN)) continue;

                        visited.Add(entityDN);
                        if (ksUsers.TryGetValue(entityDN, out var user)) {
                            // the user is a direct member, no need to search the group
                            user.MemberOfRole.Add(r.ADGUID);
                            continue;
                        }
                        else if (uniqueUIDs.TryGetValue(entityDN, out user)) {
                            user.MemberOfRole.Add(r.ADGUID);
                            continue;
                        }

                        if (!userGroupMap.TryGetValue(entityDN, out var grp)) {
                            continue;
                        }

                        remaining.AddRange(grp);
                    }
                }
            }

            // Teams are walked the same way as roles, adding team GUIDs instead.
            foreach (var t in teams) {
                if (t.Members != null) {
                    visited.Clear();
                    remaining.Clear();
                    remaining.AddRange(t.Members);
                    for (int i = 0; i < remaining.Count; i++) {
                        var entityDN = remaining[i];
                        if (visited.Contains(entityDN)) continue;

                        visited.Add(entityDN);
                        if (ksUsers.TryGetValue(entityDN, out var user)) {
                            user.MemberOfTeam.Add(t.ADGUID);
                            continue;
                        } else if (uniqueUIDs.TryGetValue(entityDN, out user)) {
                            user.MemberOfTeam.Add(t.ADGUID);
                            continue;
                        }

                        if (!userGroupMap.TryGetValue(entityDN, out var grp)) {
                            continue;
                        }

                        remaining.AddRange(grp);
                    }
                }
            }

            return new ADQueryResult
            {
                Success = true,
                ResultList = ksUsers.Values.Where(x => !string.IsNullOrEmpty(x.ParentGUID) && !string.IsNullOrEmpty(x.DisplayName)).Cast<object>().ToList()
            };
        }

        /// <summary>
        /// Maps entities by DN without regard to case; with duplicate DNs, the last one wins.
        /// </summary>
        private static IDictionary<string, T> CreateEntityDNPathLookup<T>(this IEnumerable<T> entities) where T : IKSEntity
        {
            var result = new Dictionary<string, T>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var entity in entities) {
                result[entity.DNPath] = entity;
            }
            return result;
        }

        /// <summary>
        /// Drops every character for which char.IsControl is true, such as tabs and line breaks.
        /// </summary>
        private static string RemoveControlChars(this string S)
        {
            return new string(S.Where(c => !char.IsControl(c)).ToArray());
        }

        /// <summary>
        /// Returns the text after the first comma that is not preceded by a backslash, e.g.
        /// CN=Doe\, J,OU=Sales,DC=corp gives OU=Sales,DC=corp; a DN with no such comma is returned
        /// unchanged, so it acts as its own parent.
        /// </summary>
        static string GetParentDNPath(string DNPath)
        {
            int i = 0;
            while (i < DNPath.Length) {
                i = DNPath.IndexOf(',', i);
                if (i < 0) {
                    break;
                }
                if (i > 0) {
                    if (DNPath[i - 1] != '\\') {
                        return DNPath.Substring(i + 1);
                    }
                    // An escaped comma is stepped past, and the search resumes after it.
                    i++;
                }
            }
            return DNPath;
        }

        /// <summary>
        /// Lazily yields DN components split at commas not preceded by a backslash, keeping the
        /// escape in the text, e.g. CN=Doe\, J,OU=Sales gives CN=Doe\, J and OU=Sales; components
        /// are not trimmed, so a space after a comma stays at the start of the next one.
        /// </summary>
        public static IEnumerable<string> ParseDistinguishedName(this string distinguishedName)
        {
            var index = 0;
            var pos = 0;
            while (pos >= 0 && pos < distinguishedName.Length) {
                pos = distinguishedName.IndexOf(',', pos);
                if (pos > 0) {
                    if (distinguishedName[pos - 1] != '\\') {
                        yield return distinguishedName.Substring(index, pos - index);
                        index = pos + 1;

                    }
                    pos++;
                }
            }

            // The text after the last separator is yielded here; an empty string yields no
            // components.
            if (index < distinguishedName.Length) {
                yield return distinguishedName.Substring(index);
            }
        }
    }
}
