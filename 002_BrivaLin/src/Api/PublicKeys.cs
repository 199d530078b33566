/*
 * Data contracts for a public-key lookup. PublicKeysCommand sends the requested owner names under
 * the command name public_keys, and PublicKeyResponse maps the reply's public_keys array into
 * KSPublicKey entries, each holding an owner, a key, a result code and a message.
 */
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;

using KeeperSecurity.Utils;
using KeeperSecurity.Commands;
using KeeperSecurity.Configuration;
using KeeperSecurity.Sdk;
using KeeperSecurity.Authentication;


namespace BrivaLin.Api
{
    [DataContract]
    public class KSPublicKey
    {
        /// <summary>
        /// Each entry carries its own result code and message fields.
        /// </summary>
        [DataMember(Name="result_code")]
        public string resultCode;

        [DataMember(Name="message")]
        public string message;

        [DataMember(Name="key_owner")]
        public string UserName { get; set; }

        [DataMember(Name="public_key")]
        public string PublicKey { get; set; }
    }

    [DataContract]
    public class PublicKeysCommand : AuthenticatedCommand
    {
        /// <summary>
        /// Because EmitDefaultValue is false, a null array leaves key_owners out of the serialized
        /// request entirely.
        /// </summary>
        [DataMember(Name = "key_owners", EmitDefaultValue = false)]
        public string[] key_owners;

        public PublicKeysCommand() : base("public_keys")
        {}
    }

    [DataContract]
    public class PublicKeyResponse : KeeperApiResponse
    {
        [DataMember(Name = "public_keys")]
        public KSPublicKey[] PublicKeys { get; set; }
    }
}
