using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using BrivaLin.Api;
using KeeperSecurity.Utils;

namespace BrivaLin.Data
{
    /// <summary>
    /// An entity's encrypted data is a JSON object encrypted with the enterprise tree key (AES v1),
    /// base64url: "displayname", and the directory's "adguid" and "dnpath" where the entity has them.
    /// </summary>
    public static class EncryptedDataExtensions
    {
        private static readonly DataContractJsonSerializer Serializer =
            new DataContractJsonSerializer(typeof(Dictionary<string, string>), ApiCommands.JsonSerializationSettings);

        private static Dictionary<string, string> DecryptData(string encryptedData, byte[] treeKey)
        {
            if (!string.IsNullOrEmpty(encryptedData) && treeKey != null)
            {
                try
                {
                    var json = CryptoUtils.DecryptAesV1(CryptoUtils.Base64UrlDecode(encryptedData), treeKey);
                    using var ms = new MemoryStream(json);
                    return (Dictionary<string, string>)Serializer.ReadObject(ms);
                }
                catch
                {
                    // not readable: started anew
                }
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Writes the entity's names into its EncryptedData, keeping the other values already there.
        /// </summary>
        public static void GetObjectEncryptedData(this IEncryptedData obj, byte[] treeKey)
        {
            var data = DecryptData(obj.EncryptedData, treeKey);
            if (obj is IDisplayName dn) data["displayname"] = dn.DisplayName ?? "";
            if (obj is IKSEntity entity)
            {
                data["adguid"] = entity.ADGUID ?? "";
                data["dnpath"] = entity.DNPath ?? "";
            }
            using var ms = new MemoryStream();
            Serializer.WriteObject(ms, data);
            obj.EncryptedData = CryptoUtils.EncryptAesV1(ms.ToArray(), treeKey).Base64UrlEncode();
        }

        /// <summary>
        /// Reads the entity's names back from its EncryptedData.
        /// </summary>
        public static void SetObjectEncryptedData(this IEncryptedData obj, byte[] treeKey)
        {
            var data = DecryptData(obj.EncryptedData, treeKey);
            if (obj is IDisplayName dn && data.TryGetValue("displayname", out var name)) dn.DisplayName = name;
            if (obj is IKSEntity entity)
            {
                entity.ADGUID = data.TryGetValue("adguid", out var adguid) ? adguid : null;
                entity.DNPath = data.TryGetValue("dnpath", out var dnpath) ? dnpath : null;
            }
        }
    }
}
