/*
 * Wraps a few authenticated enterprise API calls and one plain web request, always turning raw
 * response bytes into typed objects through ParseKeeperJsonData. GetAvailableBridges first
 * resolves the tree key, either from the caller or by unwrapping the server's copy, and then uses
 * it to decrypt each bridge's node name. RegisterBridge wraps the bridge's transmission key for
 * the server and encrypts the verification code with that same key. Both of these turn any
 * exception into a "fail" response, while CheckPrivileges lets exceptions propagate. GetUpdateInfo
 * reads the latest version from the host chosen by ApiSites.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using BrivaLin.Data;
using KeeperSecurity.Authentication;
using KeeperSecurity.Commands;
using KeeperSecurity.Utils;
using Org.BouncyCastle.Crypto.Parameters;
// ReSharper disable InconsistentNaming

namespace BrivaLin.Api
{
    public static class ApiCommands
    {
        /// <summary>
        /// Dictionaries map to plain JSON objects, and no "__type" hints are written or expected,
        /// so payloads match the server's plain JSON.
        /// </summary>
        public static readonly DataContractJsonSerializerSettings JsonSerializationSettings = new DataContractJsonSerializerSettings
            { UseSimpleDictionaryFormat = true, EmitTypeInformation = EmitTypeInformation.Never };

        /// <summary>
        /// Null input gives null rather than an exception. Malformed or empty JSON throws from
        /// ReadObject, so callers rely on their own catch blocks.
        /// </summary>
        public static T ParseKeeperJsonData<T>(this byte[] data) where T : class
        {
            if (data == null) return null;
            using var stream = new MemoryStream(data);
            return (T) new DataContractJsonSerializer(typeof(T), JsonSerializationSettings).ReadObject(stream);
        }

        public static async Task<BridgesResponse> GetAvailableBridges(this IAuthentication auth, string localIp, byte[] treeKey = null)
        {
            try
            {
                var rq = new GetAvailableBridgesCommand();
                // The "ip" member has EmitDefaultValue off, so leaving it null drops it from the
                // request entirely.
                if (!string.IsNullOrEmpty(localIp)) rq.LocalIP = localIp;

                var rs = await auth.ExecuteAuthCommand<GetAvailableBridgesCommand, BridgesResponse>(rq);

                // The tree key is resolved only when at least one bridge came back, so an empty
                // list returns with TreeKey still null.
                if (rs.Bridges != null && rs.Bridges.Length > 0)
                {
                    // A caller that already holds the tree key skips the unwrap step and reuses
                    // that key unchanged.
                    if (treeKey == null)
                    {
                        rs.TreeKey = CryptoUtils.Base64UrlDecode(rs.EncTreeKey);
                        
                        // KeyType picks the unwrap method: 1 uses AES v1 with the user's data key,
                        // and 2 uses the user's RSA private key. Any other value throws, and the
                        // catch below turns that into a "local_error" response.
                        switch (rs.KeyType)
                        {
                            case 1:
                                rs.TreeKey = CryptoUtils.DecryptAesV1(rs.TreeKey, auth.AuthContext.DataKey);
                                break;
                            case 2:
                                rs.TreeKey = CryptoUtils.DecryptRsa(rs.TreeKey, auth.AuthContext.PrivateRsaKey);
                                break;
                            default:
                                throw new Exception("GetAvailableBridges: unsupported key type");
                        }
                    }
                    else
                    {
                        rs.TreeKey = treeKey;
                    }
                    
                    // Each NodeData is base64url text, AES v1 encrypted with the tree key, holding
                    // JSON with a "displayname" member. One bad entry aborts the whole call, and
                    // the names already decrypted are lost with the failed response.
                    foreach (var item in rs.Bridges)
                    {
                        var nodeData = ParseKeeperJsonData<EnterpriseEntityData>(CryptoUtils.DecryptAesV1(CryptoUtils.Base64UrlDecode(item.NodeData), rs.TreeKey));
                        item.NodeName = nodeData.DisplayName;
                    }
                }

                return rs;
            }
            catch (Exception e)
            {
                var rs = new BridgesResponse
                {
                    result = "fail",
                    message = e.Message,
                    resultCode = e is KeeperPostLoginErrors peError
                        ? peError.Code
                        : e is KeeperApiException ke
                            ? ke.Code
                            : "local_error"
                };
                return rs;
            }
        }

        public static async Task<RegisterBridgeResponse> RegisterBridge(this IAuthentication auth, BridgeSettings bridgeSettings, byte[] bridgePublicKey, int keyId, string localIpAddress)
        {
            try
            {
                byte[] encTransmissionKey = null;
                // A positive keyId wraps the transmission key with the server key of that id, and
                // takes priority over a supplied bridge RSA public key.
                if (keyId > 0)
                {
                    encTransmissionKey = auth.Endpoint.EncryptWithKeeperKey(bridgeSettings.TransmissionKey, keyId);
                }
                else if (bridgePublicKey != null)
                {
                    RsaKeyParameters bridgeTemporaryRsaPublicKey = CryptoUtils.LoadRsaPublicKey(bridgePublicKey);
                    encTransmissionKey = CryptoUtils.EncryptRsa(bridgeSettings.TransmissionKey, bridgeTemporaryRsaPublicKey);
                }

                var rq = new RegisterBridgeCommand
                {
                    BridgeId = bridgeSettings.Bridge.BridgeId,
                    TransmissionKey = CryptoUtils.Base64UrlEncode(encTransmissionKey),
                };
                if (!string.IsNullOrEmpty(localIpAddress)) rq.LocalIP = localIpAddress;

                if (!string.IsNullOrEmpty(bridgeSettings.Bridge.VerificationCode))
                {
                    // The code is encrypted with the raw transmission key, so the server must
                    // unwrap that key before it can check the code.
                    var codeBytes = Encoding.UTF8.GetBytes(bridgeSettings.Bridge.VerificationCode);
                    codeBytes = CryptoUtils.EncryptAesV1(codeBytes, bridgeSettings.TransmissionKey);
                    rq.VerificationCode = CryptoUtils.Base64UrlEncode(codeBytes);
                }

                return await auth.ExecuteAuthCommand<RegisterBridgeCommand, RegisterBridgeResponse>(rq);
            }
            catch (Exception e)
            {
                var rs = new RegisterBridgeResponse
                {
                    result = "fail",
                    message = e.Message,
                    resultCode = e is KeeperPostLoginErrors peError
                        ? peError.Code
                        : e is KeeperApiException ke
                            ? ke.Code
                            : "local_error"
                };
                return rs;
            }
        }
        
        /// <summary>
        /// Unlike the calls above, this one has no catch, so API and network errors reach the
        /// caller. A null privileges sequence throws at ToArray.
        /// </summary>
        public static async Task<CheckPrivilegesResponse> CheckPrivileges(this IAuthentication auth, long NodeKSID, System.Collections.Generic.IEnumerable<string> privileges)
        {
            var rq = new CheckPrivilegesCommand {node_id = NodeKSID, privileges = privileges.ToArray()};

            return await auth.ExecuteAuthCommand<CheckPrivilegesCommand, CheckPrivilegesResponse>(rq);
        }

        [DataContract]
        public class KeeperVersion
        {
            [DataMember(Name = "version")]
            public string Version { get; set; }
        }

        public static ResultObject GetUpdateInfo()
        {
            var rs = new ResultObject();
            var apiSites = ApiSites.Instance;

            try
            {
                // The URL is built from ApiSites.Instance, which is read before the try block. An
                // error while resolving the environment therefore escapes this method instead of
                // becoming a failure result.
                var request = (HttpWebRequest) WebRequest.Create(apiSites.GetUpgradeUrl());
                request.Method = "GET";
                request.ContentType = "application/x-www-form-urlencoded";
                // The agent string is the executing assembly's name, a slash, and its four-part
                // version.
                request.UserAgent = $"{Assembly.GetExecutingAssembly().GetName().Name}/{Assembly.GetExecutingAssembly().GetName().Version}";

                using var webResponse = request.GetResponse();
                var responseStream = webResponse.GetResponseStream();

                using var ms = new MemoryStream();
                responseStream.CopyTo(ms);

                var kv = ParseKeeperJsonData<KeeperVersion>(ms.ToArray());
                // A body that parses but has no usable "version" member gives a failure with a
                // fixed message and no Data.
                if (string.IsNullOrEmpty(kv.Version))
                {
                    return new ResultObject
                    {
                        Success = false,
                        Code = "local_failure",
                        Message = "Unable to determine upgrade version.",
                    };
                }
                rs.Success = true;
                rs.Data = kv.Version;
            }
            catch (Exception e)
            {
                rs.Success = false;
                rs.Code = "local_failure";
                rs.Message = e.Message;
            }
            return rs;
        }

        public static string GetClientVersion()
        {
            // The prefix "b" is joined directly to the library version string, with no separator.
            return "b" + KPLib.GetVersion();
        }
    }
}
