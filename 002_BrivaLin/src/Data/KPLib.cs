/*
 * Reads directory objects over LDAP and turns their attributes into display strings, checks that a
 * user can bind and belongs to a named group, encrypts and decrypts string values, and compares
 * the running file version with one offered for update. GetObjectAttributes builds and binds a
 * connection from the service settings, reads the object's entry with a base-scope search and
 * passes its attributes to ReadEntryAttributes, which flattens each attribute into one name/value
 * row. LdapBindUser binds as the user, resolves the user's DN and uid, then walks group membership
 * breadth-first, including nested groups, using SupportedGroups to choose the member attribute.
 * UpgradeCheck hands the fetched version to UpgradeAvailable, which compares it with GetVersion.
 */
using BrivaLin.Api;
using KeeperSecurity.Utils;
using Microsoft.Security.Application;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace BrivaLin.Data
{
    public static class KPLib
    {
        public enum ChannelType
        {
            SMS,
            EMAIL,
            GOOGLE,
            Unknown,
            device_token,
            backup,
            DUO,
        }
        /// <summary>
        /// Several names share one value: Information equals Info, MT_ERROR, error and ERROR all
        /// equal Error, and Confirm equals Question. Comparisons treat aliases as the same value,
        /// and a switch cannot give two aliases of one value separate cases.
        /// </summary>
        public enum kpMessageType
        {
            None,
            Info,
            Error,
            Question,
            Progress,
            Information = Info,
            MT_ERROR = Error,
            error = Error,
            ERROR = Error,
            Confirm = Question,
        }
        public const int ADS_UF_ACCOUNT_DISABLE = 0x0002;

        public enum adErrorCodes
        {
            none = 0,
            gc_not_found = 1
        }

        /// <summary>
        /// Contains a dictionary group classes and the attribute the members are stored in.
        /// </summary>
        public static IDictionary<string, string> SupportedGroups = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Runs before any member of the class is first used, so the map is filled before
        /// LdapBindUser reads it. posixGroup lists members by uid in memberUid rather than by full
        /// DN, which is why LdapBindUser matches those groups against the uid value.
        /// </summary>
        static KPLib()
        {
            SupportedGroups["group"] = "member";
            SupportedGroups["groupOfNames"] = "member";
            SupportedGroups["groupOfUniqueNames"] = "uniqueMember";
            SupportedGroups["posixGroup"] = "memberUid";
        }


        /// <summary>
        /// Appends one row per attribute that has at least one value; attributes with no values add
        /// nothing. A single value is converted by kind: GUID and SID bytes become their text
        /// forms, large integers become dates, DateTime values become local text, and anything else
        /// goes through ToString. Several values are joined with "; " after empty ones are skipped.
        /// </summary>
        private static void ReadEntryAttributes(this ICollection<LdapAttribute> attrList, SearchResultAttributeCollection attributes)
        {
            foreach (var atrName in attributes.AttributeNames)
            {
                DirectoryAttribute da = attributes[atrName as string];
                if (da.Count == 1)
                {
                    // A single-valued security descriptor is left out entirely rather than shown
                    // as raw bytes.
                    if (string.Equals(atrName as string, "nTSecurityDescriptor", StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    else if (string.Equals(atrName as string, "objectGuid", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Guid requires exactly 16 bytes and throws otherwise; in
                        // GetObjectAttributes that exception ends the attribute read.
                        Guid guid = new Guid((byte[])da[0]);
                        string displayVal = guid.ToString();
                        attrList.Add(new LdapAttribute { Attribute = atrName as string, Value = displayVal });
                    }
                    else if (string.Compare(atrName as string, "objectSid") == 0)
                    {
                        // Turns the binary SID into its "S-1-..." string form, starting at offset
                        // 0 of the byte array.
                        var sid = new SecurityIdentifier((byte[])da[0], 0);
                        string displayVal = sid.ToString();
                        attrList.Add(new LdapAttribute { Attribute = atrName as string, Value = displayVal });
                    }
                    else
                    {
                        // Large-integer values arrive as two 32-bit halves that must be recombined
                        // before they mean anything.
                        if (da[0] is IAdsLargeInteger)
                        {
                            IAdsLargeInteger ints = (IAdsLargeInteger)da[0];
                            // A value whose high half is zero or negative adds no row, because the
                            // continue below runs for every large-integer value, whichever branch
                            // is taken.
                            if (ints.HighPart > 0)
                            {
                                // A high half of int.MaxValue or more is shown as "Never" instead
                                // of being converted to a date.
                                if (ints.HighPart >= 0x7FFFFFFF)
                                {
                                    attrList.Add(new LdapAttribute { Attribute = atrName as string, Value = "Never" });
                                }
                                else
                                {
                                    // Rebuilds the 64-bit file time by shifting the high half up
                                    // 32 bits and adding the low half as unsigned, so a negative
                                    // LowPart does not subtract. For example, HighPart 1 and
                                    // LowPart -1 give 0x1FFFFFFFF. FromFileTime then converts to
                                    // local time.
                                    DateTime datetime = DateTime.FromFileTime(((long)ints.HighPart << 32) + (uint)ints.LowPart);
                                    attrList.Add(new LdapAttribute { Attribute = atrName as string, Value = datetime.ToString() });
                                }
                            }
                            continue;
                        }
                        else
                        {
                            // A DateTime whose UTC file time is zero, the file-time epoch itself,
                            // is omitted rather than shown as a date.
                            if (da[0] is DateTime)
                            {
                                var datetime = (DateTime)da[0];
                                if (datetime.ToFileTimeUtc() == 0)
                                    continue;
                                attrList.Add(new LdapAttribute { Attribute = atrName as string, Value = datetime.ToString() });
                                continue;
                            }

                            attrList.Add(new LdapAttribute { Attribute = atrName as string, Value = da[0].ToString() });
                        }
                    }
                }
                else if (da.Count > 1)
                {
                    // Values are concatenated in the order the server returned them; for example
                    // "a", "" and "b" give "a; b".
                    string values = "";
                    for (int i = 0; i < da.Count; i++)
                    {
                        string value = "";
                        if (string.Equals(atrName as string, "wellKnownObjects", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // For wellKnownObjects, a DN-with-binary value contributes only its DN
                            // string and drops the binary part.
                            if (da[i] is IADsDNWithBinary valobj)
                            {
                                value = valobj.DNString;
                            }
                            else
                            {
                                value = da[i].ToString();
                            }
                        }
                        else
                        {
                            value = da[i].ToString();
                        }

                        if (!string.IsNullOrEmpty(value))
                        {
                            if (!string.IsNullOrEmpty(values))
                            {
                                values += "; ";
                            }
                            values += value;
                        }
                    }
                    // The row is added even when every value was empty, in which case Value is an
                    // empty string.
                    attrList.Add(new LdapAttribute { Attribute = atrName as string, Value = values });
                }
            }
        }

        /// <summary>
        /// Returns an empty list for a null object. For OpenLDAP it first seeds entryDN and
        /// entryUUID from the object itself. If connecting, binding or searching throws, the
        /// exception is caught and ignored, and the rows gathered before the failure are returned
        /// unsorted. On success the rows are sorted by attribute name.
        /// </summary>
        public static BindingList<LdapAttribute> GetObjectAttributes(bool isOpenLDAP, IKSEntity selectedObject, ServiceSettings svcSettings)
        {
            var attrList = new BindingList<LdapAttribute>();

            if (selectedObject != null)
            {
                try
                {
                    if (isOpenLDAP)
                    {
                        attrList.Add(new LdapAttribute { Attribute = "entryDN", Value = selectedObject.DNPath });
                        attrList.Add(new LdapAttribute { Attribute = "entryUUID", Value = selectedObject.ADGUID });
                    }

                    string ldapBaseDN = selectedObject.DNPath;
                    string ldapHost = svcSettings.LDAPHost;
                    // For a plain domain lookup, the host is built from the DN's DC parts. For
                    // example, CN=Ann,OU=Staff,DC=corp,DC=example,DC=com gives corp.example.com.
                    // Forest export, the global catalog and OpenLDAP keep the configured host.
                    if (!(svcSettings.ExportForest || svcSettings.UseGC || isOpenLDAP))
                    {
                        ldapHost = string.Join(".", ldapBaseDN.ParseDistinguishedName().Where(x => x.StartsWith("DC=", StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Substring(3)));
                    }

                    // Host is overwritten on the parameters object returned here, and the
                    // connection is then created from that object.
                    var cp = svcSettings.GetLdapConnectionParameters();
                    cp.Host = ldapHost;
                    using (var connection = cp.GetLdapConnection())
                    {
                        // Ten seconds caps each request sent on this connection, so an unreachable
                        // server fails into the catch instead of hanging.
                        connection.Timeout = TimeSpan.FromSeconds(10);
                        var bp = svcSettings.GetLdapBindParameters();
                        connection.BindLdapConnection(bp);

                        // Base scope with an empty attribute list asks for all user attributes of
                        // this one entry.
                        var searchRequest = new SearchRequest(selectedObject.DNPath, (string)null, SearchScope.Base, new string[] { });

                        var searchResponse = (SearchResponse)connection.SendRequest(searchRequest);
                        if (searchResponse != null && searchResponse.ResultCode == ResultCode.Success)
                        {
                            if (searchResponse.Entries.Count > 0)
                            {
                                ReadEntryAttributes(attrList, searchResponse.Entries[0].Attributes);
                            }
                        }

                        // Operational attributes such as these are not returned by an
                        // all-attributes request, so when the settings mark the server as OpenLDAP
                        // they are asked for by name and appended to the same list.
                        if (svcSettings.IsOpenLDAP)
                        {
                            searchRequest = new SearchRequest(selectedObject.DNPath, (string)null,
                                SearchScope.Base, new string[] { "memberOf", "pwdAccountLockedTime" });

                            searchResponse = (SearchResponse)connection.SendRequest(searchRequest);
                            if (searchResponse != null && searchResponse.ResultCode == ResultCode.Success)
                            {
                                if (searchResponse.Entries.Count > 0)
                                {
                                    ReadEntryAttributes(attrList, searchResponse.Entries[0].Attributes);
                                }
                            }
                        }
                    }

                    // Rebuilds the list ordered by attribute name using the default culture-aware
                    // string comparison; repeated names, such as a second memberOf row, end up
                    // next to each other.
                    attrList = new BindingList<LdapAttribute>(attrList.OrderBy(x => x.Attribute).ToList());
                }
                catch (Exception)
                {
                }
            }

            return attrList;
        }

        /// <summary>
        /// Only checks that the configured service account can connect and bind; the connection is
        /// disposed at once. Nothing is caught here, so an exception from connecting or binding
        /// reaches the caller.
        /// </summary>
        public static void LdapBindPrinciple(ServiceSettings svcSettings)
        {
            var cp = svcSettings.GetLdapConnectionParameters();
            using (var connection = cp.GetLdapConnection())
            {
                connection.Timeout = TimeSpan.FromSeconds(10);
                var bp = svcSettings.GetLdapBindParameters();
                connection.BindLdapConnection(bp);
            }
        }

        /// <summary>
        /// Reads the root DSE (empty base, base scope) and prefers defaultNamingContext. When that
        /// is missing or empty, it falls back to the shortest value of namingContexts. Byte-string
        /// values are read as UTF-8. Returns an empty string if the search fails or nothing usable
        /// is found.
        /// </summary>
        public static string GetDirectoryBaseDN(this LdapConnection connection)
        {
            string defaultBaseDN = "";
            SearchRequest searchRequest = new SearchRequest("", (string)null, SearchScope.Base, new string[] { "namingContexts", "defaultNamingContext" });
            SearchResponse searchResponse = (SearchResponse)connection.SendRequest(searchRequest);
            if (searchResponse != null && searchResponse.ResultCode == ResultCode.Success)
            {
                if (searchResponse.Entries.Count > 0)
                {
                    var entry = searchResponse.Entries[0];
                    if (entry.Attributes.Contains("defaultNamingContext"))
                    {
                        var atr = entry.Attributes["defaultNamingContext"];
                        if (atr.Count > 0)
                        {
                            if (atr[0] is string)
                            {
                                defaultBaseDN = atr[0].ToString();
                            }
                            // If the value is byte string(s) then assume UTF-8 where needed
                            else if (atr[0] is byte[] bytes)
                            {
                                defaultBaseDN = Encoding.UTF8.GetString(bytes);
                            }
                        }
                    }

                    // Fallback example: namingContexts ou=a,dc=example,dc=com and
                    // dc=example,dc=com yield dc=example,dc=com, the shorter of the two.
                    if (string.IsNullOrEmpty(defaultBaseDN))
                    {
                        if (entry.Attributes.Contains("namingContexts"))
                        {
                            var atr = entry.Attributes["namingContexts"];
                            for (int i = 0; i < atr.Count; i++)
                            {
                                string defaultNamingContext = null;
                                if (atr[i] is string)
                                {
                                    defaultNamingContext = atr[i].ToString();
                                }
                                // If the value is byte string(s) then assume UTF-8 where needed
                                else if (atr[i] is byte[] bytes)
                                {
                                    defaultNamingContext = Encoding.UTF8.GetString(bytes);
                                }
                                if (!string.IsNullOrEmpty(defaultNamingContext))
                                {
                                    if (string.IsNullOrEmpty(defaultBaseDN))
                                    {
                                        defaultBaseDN = defaultNamingContext;
                                    }
                                    else if (defaultBaseDN.Length > defaultNamingContext.Length)
                                    {
                                        defaultBaseDN = defaultNamingContext;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return defaultBaseDN;
        }
        /// <summary>
        /// Returns true only when the user binds with the password and is found, directly or
        /// through nested groups, as a member of a group whose cn equals authGroup. Otherwise it
        /// returns false, with ErrorMsg giving the reason or the message of any exception thrown
        /// while connecting, binding or searching.
        /// </summary>
        public static bool LdapBindUser(LdapConnectionParameters connectionParameters, string domainuser, string pass, string authGroup, out string ErrorMsg)
        {
            string username = domainuser;
            string originalLdapHost = connectionParameters.Host;

            // Outside OpenLDAP, a DOMAIN\name login keeps only the part after the first backslash
            // for the sAMAccountName search, while the bind still uses the full domainuser.
            if (!connectionParameters.IsOpenLdap)
            {
                var split = username.Split(new char[] { '\\' });
                if (split.Length > 1)
                {
                    username = split[1];
                }
            }
            ErrorMsg = "";
            try
            {
                connectionParameters.Host = originalLdapHost;
                using (LdapConnection bindConnection = connectionParameters.GetLdapConnection())
                {
                    bindConnection.Timeout = TimeSpan.FromSeconds(10);
                    var bp = new LdapBindParameters
                    {
                        IsOpenLdap = connectionParameters.IsOpenLdap,
                        Username = domainuser,
                        Password = pass,
                    };
                    bindConnection.BindLdapConnection(bp);

                    // With the global catalog the search starts at the empty base; otherwise it
                    // starts at the directory's base DN read from the root DSE.
                    var baseDN = connectionParameters.UseGc ? "" : bindConnection.GetDirectoryBaseDN();

                    string userDN = "";
                    string uidValue = "";
                    // LdapFilterEncode escapes filter metacharacters such as *, ( and ), so the
                    // name is matched literally inside the filter.
                    var escapedUserName = Microsoft.Security.Application.Encoder.LdapFilterEncode(username);
                    // For OpenLDAP the login itself is treated as the user's DN and that one entry
                    // is read; otherwise the subtree is searched for a matching sAMAccountName.
                    // Only the first returned entry is used.
                    SearchRequest searchRequest = new SearchRequest(connectionParameters.IsOpenLdap ? domainuser : baseDN
                            , connectionParameters.IsOpenLdap ? null : $"(sAMAccountName={escapedUserName})",
                        connectionParameters.IsOpenLdap ? SearchScope.Base : SearchScope.Subtree
                        , new string[] { "distinguishedName", "entryDN", "uid", "objectClass" });

                    var searchResponse = (SearchResponse)bindConnection.SendRequest(searchRequest);
                    if (searchResponse != null && searchResponse.ResultCode == ResultCode.Success)
                    {
                        if (searchResponse.Entries.Count > 0)
                        {
                            var userEntry = searchResponse.Entries[0];
                            foreach (string attributeName in userEntry.Attributes.AttributeNames)
                            {
                                DirectoryAttribute da = userEntry.Attributes[attributeName];
                                if (da.Count == 0)
                                    continue;

                                // Either attribute name supplies the DN, so one path serves both
                                // directory kinds; the uid is kept separately for posixGroup
                                // matching.
                                if (attributeName.Equals("distinguishedName", StringComparison.InvariantCultureIgnoreCase)
                                    || attributeName.Equals("entryDN", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    userDN = da[0].ToString();
                                }
                                else if (attributeName.Equals("uid", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    uidValue = da[0].ToString();
                                }
                            }
                        }
                    }

                    // Without a DN there is nothing to compare group members against, so the check
                    // stops here.
                    if (string.IsNullOrEmpty(userDN))
                    {
                        ErrorMsg = "Cannot resolve user";
                        return false;
                    }

                    var escapedGroupName = Microsoft.Security.Application.Encoder.LdapFilterEncode(authGroup);
                    // Every entry whose cn matches becomes a starting group. Entries without a DN,
                    // or without an objectClass listed in SupportedGroups, are skipped.
                    searchRequest = new SearchRequest(baseDN, $"(cn={escapedGroupName})", SearchScope.Subtree,
                                    new string[] { "distinguishedName", "entryDN", "objectClass" });

                    searchResponse = (SearchResponse)bindConnection.SendRequest(searchRequest);
                    if (searchResponse != null && searchResponse.ResultCode == ResultCode.Success)
                    {
                        var groups = new List<KeyValuePair<string, string>>();
                        var visitedGroups = new HashSet<string>();
                        foreach (var entry in searchResponse.Entries)
                        {
                            if (!(entry is SearchResultEntry grpEntry))
                                continue;

                            string dn = "";
                            string classValue = "";
                            foreach (string attributeName in grpEntry.Attributes.AttributeNames)
                            {
                                DirectoryAttribute da = grpEntry.Attributes[attributeName];
                                if (da.Count == 0)
                                    continue;

                                if (attributeName.Equals("distinguishedName", StringComparison.InvariantCultureIgnoreCase)
                                    || attributeName.Equals("entryDN", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    dn = da[0].ToString();
                                }
                                else if (attributeName.Equals("objectclass", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    for (int i = 0; i < da.Count; i++)
                                    {
                                        string v = da[i].ToString();
                                        // Takes the first objectClass value that is a supported
                                        // group class; that class later selects both the member
                                        // attribute and the search filter.
                                        if (SupportedGroups.Keys.Contains(v))
                                        {
                                            classValue = v;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(dn) && !string.IsNullOrEmpty(classValue))
                            {
                                groups.Add(new KeyValuePair<string, string>(dn, classValue));
                            }
                        }

                        // Breadth-first walk. groups serves as a queue that grows while it is
                        // being read, and visitedGroups stops repeat visits and cycles. For
                        // example, if A contains B and B contains A, each is read once.
                        int index = 0;
                        while (index < groups.Count)
                        {
                            var groupInfo = groups[index++];
                            var dn = groupInfo.Key;
                            var groupClassValue = groupInfo.Value;
                            if (visitedGroups.Contains(dn))
                                continue;

                            visitedGroups.Add(dn);

                            string groupAttribute = "";
                            string memberValue = "";
                            if (SupportedGroups.ContainsKey(groupClassValue))
                            {
                                groupAttribute = SupportedGroups[groupClassValue];
                                // posixGroup members are uids, while the other classes hold full
                                // DNs, so the value to look for depends on the class.
                                memberValue = groupClassValue.Equals("posixGroup", StringComparison.InvariantCultureIgnoreCase)
                                    ? uidValue
                                    : userDN;
                            }

                            if (!string.IsNullOrEmpty(groupAttribute) && !string.IsNullOrEmpty(memberValue))
                            {
                                // Reads only the member attribute of this one group. The
                                // objectClass filter means a queued entry not of that class
                                // returns no entry and contributes nothing.
                                searchRequest = new SearchRequest(dn, $"(objectClass={groupClassValue})",
                                    SearchScope.Base, new string[] { groupAttribute });
                                // A failed lookup of one group is caught and ignored, and the walk
                                // continues with the next queued group.
                                try
                                {
                                    searchResponse = (SearchResponse)bindConnection.SendRequest(searchRequest);
                                    if (searchResponse != null && searchResponse.ResultCode == ResultCode.Success)
                                    {
                                        if (searchResponse.Entries.Count > 0)
                                        {
                                            var grpEntry = searchResponse.Entries[0];
                                            if (grpEntry.Attributes.Contains(groupAttribute))
                                            {
                                                var da = grpEntry.Attributes[groupAttribute];
                                                for (var n = 0; n < da.Count; n++)
                                                {
                                                    var grpMemberValue = da[n].ToString();
                                                    // Uses an exact, case-sensitive comparison with the
                                                    // user's DN or uid. A match returns true at once,
                                                    // leaving the rest of the queue unread.
                                                    if (grpMemberValue == memberValue)
                                                    {
                                                        return true;
                                                    }

                                                    // Each non-matching member of a non-posix group is
                                                    // queued as a possible nested group with the
                                                    // parent's class. User DNs queued this way yield no
                                                    // entry under the class filter. posixGroup members
                                                    // are uids, not DNs, so they are never queued.
                                                    if (!visitedGroups.Contains(grpMemberValue) && groupClassValue != "posixGroup")
                                                        groups.Add(new KeyValuePair<string, string>(grpMemberValue, groupClassValue));
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                        // Reached after the queue is exhausted without a match, including when the
                        // group search succeeded but returned no usable group.
                        ErrorMsg = $"User is not a member of Admin Security Group \"{authGroup}\".";
                    }
                    else
                    {
                        // Reached when the group search itself did not return Success.
                        ErrorMsg = $"Cannot locate Admin Security Group \"{authGroup}\".";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown while connecting, binding or searching outside the
                // per-group lookups ends the check, and its message becomes the error text.
                ErrorMsg = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Converts standard Base64 to the URL-safe alphabet without padding; for example
        /// "ab+/cw==" becomes "ab-_cw". Input that is already URL-safe passes through unchanged.
        /// </summary>
        public static string EnsureUrlSafeBase64(this string base64)
        {
            // Replace URL unsafe characters instead of default
            return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// The key may arrive as Base64 in either alphabet and is normalised before decoding. The
        /// UTF-8 bytes are encrypted with EncryptAesV2, and the result is returned as URL-safe
        /// Base64, which DecryptValue reverses.
        /// </summary>
        public static string EncryptValue(string plainValue, string key)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(plainValue);
            byte[] bkey = CryptoUtils.Base64UrlDecode(EnsureUrlSafeBase64(key));
            return CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptAesV2(data, bkey, 12));
        }

        /// <summary>
        /// Tries the EncryptAesV2 format first; if that throws, it falls back to KeeperAES on the
        /// same bytes. Decoding the key and value happens outside the try, so any exception from it
        /// reaches the caller. Returns an empty string when encValue is empty or the fallback
        /// decrypt reports failure.
        /// </summary>
        public static string DecryptValue(string encValue, string key)
        {
            byte[] bkey = CryptoUtils.Base64UrlDecode(EnsureUrlSafeBase64(key));
            byte[] bvalue = CryptoUtils.Base64UrlDecode(EnsureUrlSafeBase64(encValue));

            try
            {
                var data = CryptoUtils.DecryptAesV2(bvalue, bkey, 12);
                return System.Text.Encoding.UTF8.GetString(data);
            }
            catch { }

            Evdavan.Encryption.KeeperAES aes = new Evdavan.Encryption.KeeperAES(bkey);

            string plain = string.Empty;
            if (encValue != string.Empty)
            {
                aes.encrypted = bvalue;
                if (aes.Decrypt())
                {
                    plain = System.Text.Encoding.UTF8.GetString(aes.decrypted);
                }
                // Clear is called on the instance after every decrypt attempt, whatever the
                // result.
                aes.Clear();
            }
            return plain;
        }

        /// <summary>
        /// Remove control characters, including optional newline, tab, and carriage return
        /// </summary>
        /// <param name="S"></param>
        /// <returns></returns>
        public static string RemoveControlChars(string S)
        {
            // char.IsControl covers U+0000–U+001F and U+007F–U+009F, so "a\tb\r\n" becomes "ab". A
            // null S makes Where throw ArgumentNullException.
            return new string(S.Where(c => !char.IsControl(c)).ToArray());
        }

        public static string GetVersion()
        {
            // The program's own file version: under mono-service the process's main module is mono itself.
            string[] ver = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).FileVersion.Split(".".ToCharArray());
            return $"{ver[0]}.{ver[1]}.{ver[2]}";
        }

        /// <summary>
        /// Success reflects the fetch, not whether an upgrade exists. On a fetched version, Code is
        /// "upgrade_available" with the trimmed version in Data, or else the failure code from
        /// UpgradeAvailable. A blank version sets Success back to false with
        /// "update_status_unknown". A failed fetch copies its Code and Message.
        /// </summary>
        public static ResultObject UpgradeCheck()
        {
            ResultObject result = new ResultObject();

            string upgradeVer = string.Empty;
            string failure_code = string.Empty;
            ResultObject backgroundResult = ApiCommands.GetUpdateInfo();
            if (backgroundResult.Success)
            {
                result.Success = true;
                upgradeVer = backgroundResult.Data as string;

                if (upgradeVer.ToString().Trim() != string.Empty)
                {
                    if (UpgradeAvailable(upgradeVer.ToString().Trim(), out failure_code))
                    {
                        result.Code = "upgrade_available";
                        result.Data = upgradeVer.ToString().Trim();
                    }
                    else
                    {
                        result.Code = failure_code;
                        result.Data = upgradeVer.ToString();
                    }
                }
                else
                {
                    result.Success = false;
                    result.Code = "update_status_unknown";
                }
            }
            else
            {
                result.Code = backgroundResult.Code.ToString();
                result.Message = backgroundResult.Message.ToString();
            }
            return result;
        }

        /// <summary>
        /// Compares major, minor and build in that order and stops at the first difference. For
        /// example, current 2.3.9 against offered 2.4.0 returns true at the minor part, while 2.3.9
        /// against 2.3.9 returns false with "latest_version_installed". Extra parts are ignored by
        /// Take(3), fewer than three give "invalid_upgrade_format", and non-numeric parts make
        /// Convert.ToInt32 throw FormatException.
        /// </summary>
        private static bool UpgradeAvailable(string upgradeVersion, out string failure_code)
        {
            bool ret = false;
            failure_code = "latest_version_installed";

            var currVer = GetVersion().Split('.').Select(x => Convert.ToInt32(x)).Take(3).ToArray();
            var upVer = upgradeVersion.Split('.').Select(x => Convert.ToInt32(x)).Take(3).ToArray();

            if (currVer.Length == 3 && upVer.Length == 3)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (upVer[i] > currVer[i])
                    {
                        ret = true;
                        failure_code = string.Empty;
                        break;
                    }
                    else if (upVer[i] < currVer[i])
                    {
                        break;
                    }
                }
            }
            else
            {
                ret = false;
                failure_code = "invalid_upgrade_format";
            }
            return ret;
        }

        /// <summary>
        /// Normalises a DN for comparison. It lower-cases the DN with the invariant culture and
        /// trims spaces around each comma-separated part and around its first '='. For example,
        /// "CN=Ann Lee , OU = Staff" becomes "cn=ann lee,ou=staff". Null and empty input are
        /// returned as given.
        /// </summary>
        public static string AdjustDistinguishedName(this string dn)
        {
            if (!string.IsNullOrEmpty(dn))
            {
                dn = dn.ToLowerInvariant();
                var lelems = dn.Split(',');
                for (int i = 0; i < lelems.Length; i++)
                {
                    lelems[i] = lelems[i].Trim();
                    var x = lelems[i].IndexOf('=');
                    if (x >= 0)
                    {
                        lelems[i] = $"{lelems[i].Substring(0, x).Trim()}={lelems[i].Substring(x + 1).Trim()}";
                    }
                }
                dn = string.Join(",", lelems);
            }
            return dn;
        }
    }
}
