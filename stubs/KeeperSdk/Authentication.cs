// Stand-in for the vendor SDK's authentication surface (KeeperSecurity.Authentication):
// the interfaces the project calls through, its exceptions and enums.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using KeeperSecurity.Commands;
using Org.BouncyCastle.Crypto.Parameters;

namespace KeeperSecurity.Authentication
{
    public class KeeperApiException : Exception
    {
        public KeeperApiException(string code, string message) : base(message)
        {
            Code = code;
        }
        public string Code { get; }
    }

    public class KeeperPostLoginErrors : KeeperApiException
    {
        public KeeperPostLoginErrors(string code, string message) : base(code, message)
        {
        }
    }

    public class KeeperAuthFailed : Exception
    {
        public KeeperAuthFailed() : base("Invalid username or password")
        {
        }
    }

    public class KeeperCanceled : Exception
    {
        public KeeperCanceled() : base("Login canceled")
        {
        }
    }

    public interface IAuthContext
    {
        byte[] DataKey { get; }
        RsaPrivateCrtKeyParameters PrivateRsaKey { get; }
        ECPrivateKeyParameters PrivateEcKey { get; }
        bool ForbidKeyType2 { get; }
        bool IsEnterpriseAdmin { get; }
        IDictionary<string, object> Enforcements { get; }
    }

    public interface IKeeperEndpoint
    {
        string ClientVersion { get; set; }
        string DeviceName { get; set; }
        IWebProxy WebProxy { get; set; }
        string Server { get; }
        int ServerKeyId { get; }
        byte[] EncryptWithKeeperKey(byte[] data, int keyId);
    }

    public class UserKeys
    {
        public UserKeys(byte[] aesKey, byte[] rsaPublicKey, byte[] ecPublicKey)
        {
            AesKey = aesKey;
            RsaPublicKey = rsaPublicKey;
            EcPublicKey = ecPublicKey;
        }
        public byte[] AesKey { get; }
        public byte[] RsaPublicKey { get; }
        public byte[] EcPublicKey { get; }
    }

    public interface IKeyLoader
    {
        /// Returns the usernames whose public keys could not be loaded.
        Task<IEnumerable<string>> LoadUsersKeys(IEnumerable<string> usernames);
        bool TryGetUserKeys(string username, out UserKeys keys);
        /// Returns the team UIDs whose keys could not be loaded.
        Task<IEnumerable<string>> LoadTeamKeys(IEnumerable<string> teamUids);
        bool TryGetTeamKeys(string teamUid, out UserKeys keys);
    }

    public interface IAuthentication : IKeyLoader
    {
        string Username { get; }
        IAuthContext AuthContext { get; }
        IKeeperEndpoint Endpoint { get; }
        Task<TR> ExecuteAuthCommand<TC, TR>(TC command, bool throwOnError = true) where TC : AuthenticatedCommand where TR : KeeperApiResponse;
        Task<TResp> ExecuteAuthRest<TReq, TResp>(string endpoint, TReq request, int apiVersion = 0) where TReq : IMessage where TResp : IMessage<TResp>, new();
    }
}
