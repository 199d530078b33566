// Stand-in for System.DirectoryServices.Protocols, whose Mono build throws NotImplementedException.
// It holds only the types and members the project calls and hands every bind and search on to
// Mono's Novell.Directory.Ldap, so binds and searches go over the network to a real directory server.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Nv = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType { Anonymous = 0, Basic = 1, Negotiate = 2, Ntlm = 3, Digest = 4, Kerberos = 9 }

    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public enum SearchOption { DomainScope = 1, PhantomRoot = 2 }

    public enum ResultCode { Success = 0, OperationsError = 1, ProtocolError = 2, TimeLimitExceeded = 3, SizeLimitExceeded = 4, NoSuchObject = 32, InvalidCredentials = 49, Unavailable = 52, Other = 80 }

    public delegate bool VerifyServerCertificateCallback(LdapConnection connection, X509Certificate certificate);

    public class LdapDirectoryIdentifier
    {
        public LdapDirectoryIdentifier(string server, int portNumber)
        {
            Servers = new[] { server };
            PortNumber = portNumber;
        }
        public string[] Servers { get; }
        public int PortNumber { get; }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; } = 3;
        public bool SecureSocketLayer { get; set; }
        public bool Sealing { get; set; }
        public bool Signing { get; set; }
        public VerifyServerCertificateCallback VerifyServerCertificate { get; set; }
    }

    public class DirectoryControl
    {
        public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
        {
            // The serverSide argument is not kept: this stub has no ServerSide property, unlike
            // the framework's DirectoryControl, which stores it.
            Type = type;
            Value = value;
            IsCritical = isCritical;
        }
        public string Type { get; }
        public bool IsCritical { get; set; }
        protected byte[] Value;
        public virtual byte[] GetValue() => Value;
    }

    public class PageResultRequestControl : DirectoryControl
    {
        public PageResultRequestControl(int pageSize) : base("1.2.840.113556.1.4.319", null, true, true)
        {
            PageSize = pageSize;
        }
        public int PageSize { get; set; }
        public byte[] Cookie { get; set; } = new byte[0];

        // realSearchControlValue ::= SEQUENCE { size INTEGER, cookie OCTET STRING }
        public override byte[] GetValue()
        {
            var size = Ber.Write(0x02, Ber.Integer(PageSize));
            var cookie = Ber.Write(0x04, Cookie ?? new byte[0]);
            return Ber.Write(0x30, size.Concat(cookie).ToArray());
        }
    }

    public class PageResultResponseControl : DirectoryControl
    {
        internal PageResultResponseControl(byte[] value) : base("1.2.840.113556.1.4.319", value, false, true)
        {
            var pos = 0;
            var seq = Ber.Read(value, ref pos, 0x30);
            pos = 0;
            TotalCount = (int)Ber.ToInteger(Ber.Read(seq, ref pos, 0x02));
            Cookie = Ber.Read(seq, ref pos, 0x04);
        }
        public byte[] Cookie { get; }
        public int TotalCount { get; }
    }

    public class SearchOptionsControl : DirectoryControl
    {
        // Active Directory's search options control; sent non-critical so other servers may ignore it.
        public SearchOptionsControl(SearchOption flags) : base("1.2.840.113556.1.4.1340", null, false, true)
        {
            SearchOption = flags;
        }
        public SearchOption SearchOption { get; set; }
        public override byte[] GetValue() => Ber.Write(0x30, Ber.Write(0x02, Ber.Integer((int)SearchOption)));
    }

    public class DirectoryControlCollection : List<DirectoryControl> { }

    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            // Attributes is a fixed string array here, not the framework's StringCollection, so
            // the list of attributes cannot grow after construction.
            Attributes = attributeList ?? new string[0];
        }
        public string DistinguishedName { get; set; }
        public object Filter { get; set; }
        public SearchScope Scope { get; set; }
        public string[] Attributes { get; }
    }

    public abstract class DirectoryResponse
    {
        public ResultCode ResultCode { get; internal set; }
        public DirectoryControl[] Controls { get; internal set; } = new DirectoryControl[0];
    }

    public class SearchResponse : DirectoryResponse
    {
        public SearchResultEntryCollection Entries { get; } = new SearchResultEntryCollection();
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        public SearchResultEntry this[int index] => (SearchResultEntry)InnerList[index];
        internal void Add(SearchResultEntry entry) => InnerList.Add(entry);
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(string dn)
        {
            DistinguishedName = dn;
        }
        public string DistinguishedName { get; }
        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();
    }

    public class SearchResultAttributeCollection : DictionaryBase
    {
        public DirectoryAttribute this[string attributeName] => (DirectoryAttribute)Dictionary[attributeName.ToLowerInvariant()];
        public ICollection AttributeNames => Dictionary.Values.Cast<DirectoryAttribute>().Select(x => x.Name).ToList();
        public bool Contains(string attributeName) => Dictionary.Contains(attributeName.ToLowerInvariant());
        internal void Add(DirectoryAttribute attribute) => Dictionary[attribute.Name.ToLowerInvariant()] = attribute;
    }

    public class DirectoryAttribute : CollectionBase
    {
        internal DirectoryAttribute(string name, IEnumerable<byte[]> values)
        {
            Name = name;
            foreach (var v in values)
                InnerList.Add(v);
        }
        public string Name { get; }

        // Like the framework: a value that is valid UTF-8 comes back as a string, any other as bytes.
        public object this[int index]
        {
            get
            {
                var raw = (byte[])InnerList[index];
                try
                {
                    return new UTF8Encoding(false, true).GetString(raw);
                }
                catch (ArgumentException)
                {
                    return raw;
                }
            }
        }

        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(byte[]))
                return InnerList.Cast<byte[]>().Cast<object>().ToArray();
            if (valuesType == typeof(string))
                return InnerList.Cast<byte[]>().Select(x => (object)Encoding.UTF8.GetString(x)).ToArray();
            throw new ArgumentException("Only string and byte[] values are supported", nameof(valuesType));
        }
    }

    public class DirectoryException : Exception
    {
        public DirectoryException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message, string serverErrorMessage = null, Exception inner = null) : base(message, inner)
        {
            ErrorCode = errorCode;
            ServerErrorMessage = serverErrorMessage;
        }
        public int ErrorCode { get; }
        public string ServerErrorMessage { get; }
    }

    public class DirectoryOperationException : DirectoryException
    {
        public DirectoryOperationException(DirectoryResponse response, string message, Exception inner = null) : base(message, inner)
        {
            Response = response;
        }
        public DirectoryResponse Response { get; }
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier _identifier;
        private Nv.LdapConnection _conn;

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            _identifier = identifier;
        }

        public AuthType AuthType { get; set; } = AuthType.Negotiate;
        /// <summary>
        /// AutoBind is kept but never read: SendRequest does not bind on its own, unlike the
        /// framework, which binds before the first request when AutoBind is true.
        /// </summary>
        public bool AutoBind { get; set; } = true;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        private Nv.LdapConnection Connection()
        {
            if (_conn != null)
                return _conn;
            // Only SecureSocketLayer reaches the Novell connection; Sealing and Signing are stored
            // but ignored, whereas the framework applies them to Negotiate and Kerberos binds.
            var conn = new Nv.LdapConnection { SecureSocketLayer = SessionOptions.SecureSocketLayer };
            if (SessionOptions.VerifyServerCertificate != null)
            {
                var verify = SessionOptions.VerifyServerCertificate;
                conn.UserDefinedServerCertValidationDelegate += (certificate, errors) => verify(this, certificate);
            }
            try
            {
                conn.Connect(_identifier.Servers[0], _identifier.PortNumber);
            }
            catch (Nv.LdapException e)
            {
                throw new LdapException(81, "The LDAP server is unavailable.", e.LdapErrorMessage, e);
            }
            _conn = conn;
            return conn;
        }

        public void Bind(NetworkCredential credential)
        {
            var conn = Connection();
            string dn = credential?.UserName ?? "";
            if (AuthType != AuthType.Basic && AuthType != AuthType.Anonymous && !string.IsNullOrEmpty(credential?.Domain))
                dn = credential.Domain + "\\" + credential.UserName;
            try
            {
                // Every AuthType ends in a simple bind with a plain password, where the framework
                // would use the Negotiate, NTLM, Kerberos or Digest mechanism. A null credential
                // binds anonymously, where the framework's Negotiate bind would use the process's
                // own identity.
                conn.Bind(SessionOptions.ProtocolVersion, dn, credential?.Password ?? "");
            }
            catch (Nv.LdapException e)
            {
                throw new LdapException(e.ResultCode, e.ResultCode == 49 ? "The supplied credential is invalid." : e.Message, e.LdapErrorMessage, e);
            }
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            // Only searches are handled; add, modify, delete and other requests throw
            // NotSupportedException here, while the framework sends them.
            if (!(request is SearchRequest search))
                throw new NotSupportedException(request?.GetType().Name);
            var conn = Connection();
            var cons = new Nv.LdapSearchConstraints
            {
                // The server enforces the time limit: a client-side limit makes Novell abandon the
                // request, and a reply that still arrives then kills its reader thread.
                ServerTimeLimit = (int)Timeout.TotalSeconds,
                BatchSize = 0,
                ReferralFollowing = false,
            };
            if (search.Controls.Count > 0)
                cons.setControls(search.Controls.Select(c => new Nv.LdapControl(c.Type, c.IsCritical, Array.ConvertAll(c.GetValue() ?? new byte[0], b => (sbyte)b))).ToArray());
            // Like the framework, allow white space between the filter's parentheses (RFC 4515 has none).
            var filter = System.Text.RegularExpressions.Regex.Replace(search.Filter as string ?? "", @"(?<=[()&|!])\s+(?=[()])", "");
            var response = new SearchResponse();
            try
            {
                var results = conn.Search(search.DistinguishedName ?? "", (int)search.Scope,
                    string.IsNullOrEmpty(filter) ? "(objectClass=*)" : filter,
                    search.Attributes.Length == 0 ? null : search.Attributes, false, cons);
                while (results.hasMore())
                {
                    Nv.LdapEntry entry;
                    try
                    {
                        entry = results.next();
                    }
                    catch (Nv.LdapReferralException)
                    {
                        // Referrals are skipped and lost, where the framework would list them in
                        // the response's References.
                        continue;
                    }
                    var e = new SearchResultEntry(entry.DN);
                    foreach (Nv.LdapAttribute a in entry.getAttributeSet())
                        e.Attributes.Add(new DirectoryAttribute(a.Name, a.ByteValueArray.Select(v => Array.ConvertAll(v, b => (byte)b))));
                    response.Entries.Add(e);
                }
                var controls = results.ResponseControls;
                // Only paged-results controls are kept from the reply; other response controls are
                // dropped, unlike the framework, which returns them all.
                if (controls != null)
                    response.Controls = controls.Where(c => c.ID == "1.2.840.113556.1.4.319")
                        .Select(c => (DirectoryControl)new PageResultResponseControl(Array.ConvertAll(c.getValue(), b => (byte)b))).ToArray();
                response.ResultCode = ResultCode.Success;
            }
            catch (Nv.LdapException e)
            {
                response.ResultCode = (ResultCode)e.ResultCode;
                throw new DirectoryOperationException(response, e.LdapErrorMessage ?? e.Message, e);
            }
            return response;
        }

        public void Dispose()
        {
            if (_conn == null) return;
            // Closing the stream under Novell's reader thread makes that thread die of an
            // ObjectDisposedException, which ends the process: end the socket's input first, so
            // that the reader sees the end of the stream and stops as it does for a closed connection,
            // and wait for it before disconnecting.
            var connection = typeof(Nv.LdapConnection).GetField("conn", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(_conn);
            var socket = connection?.GetType().GetField("socket", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(connection) as TcpClient;
            try
            {
                socket?.Client?.Shutdown(SocketShutdown.Receive);
                (connection?.GetType().GetField("reader", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(connection) as System.Threading.Thread)?.Join(2000);
                _conn.Disconnect();
            }
            catch (Exception) { }
            _conn = null;
        }
    }

    // Minimal BER for the two control values this stand-in builds and reads (RFC 2696, AD search options).
    internal static class Ber
    {
        public static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)(value & 0xff));
                value >>= 8;
            } while (value != 0 && value != -1);
            if ((bytes[0] & 0x80) != 0 && value == 0)
                bytes.Insert(0, 0);
            return bytes.ToArray();
        }

        public static long ToInteger(byte[] data)
        {
            long v = (data.Length > 0 && (data[0] & 0x80) != 0) ? -1 : 0;
            foreach (var b in data)
                v = (v << 8) | b;
            return v;
        }

        public static byte[] Write(byte tag, byte[] content)
        {
            var result = new List<byte> { tag };
            if (content.Length < 0x80)
                result.Add((byte)content.Length);
            else
            {
                var len = Integer(content.Length).SkipWhile(b => b == 0).ToArray();
                result.Add((byte)(0x80 | len.Length));
                result.AddRange(len);
            }
            result.AddRange(content);
            return result.ToArray();
        }

        public static byte[] Read(byte[] data, ref int pos, byte tag)
        {
            if (data[pos++] != tag)
                throw new FormatException("Unexpected BER tag");
            int len = data[pos++];
            if ((len & 0x80) != 0)
            {
                var n = len & 0x7f;
                len = 0;
                for (var i = 0; i < n; i++)
                    len = (len << 8) | data[pos++];
            }
            var content = new byte[len];
            Array.Copy(data, pos, content, 0, len);
            pos += len;
            return content;
        }
    }
}
