using System.Runtime.Serialization;

namespace KeeperDirectoryServices.DataAccess
{
    /// <summary>
    /// The service's local secrets (random 32-byte keys, base64url), kept in KeeperSvcValues.json.
    /// </summary>
    [DataContract]
    public class KeyValues
    {
        [DataMember(Name = "transmission_key_key")]
        public string TransmissionKeyKey { get; set; }

        [DataMember(Name = "ad_password_key")]
        public string AdPasswordKey { get; set; }

        [DataMember(Name = "config_key")]
        public string ConfigKey { get; set; }
    }
}
