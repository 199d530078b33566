// Stand-in for the vendor SDK's sign-in classes (KeeperSecurity.Authentication, .Sync, .Async).
// The types, steps and endpoint settings are here; the server they talk to is the cloud stand-in,
// which is not part of this stand-in yet, so every call that would reach it fails with
// KeeperApiException("server_unavailable").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using KeeperSecurity.Commands;
using KeeperSecurity.Configuration;
using KeeperSecurity.Utils;
using Org.BouncyCastle.Crypto.Parameters;

namespace KeeperSecurity.Authentication
{
    public enum AuthState { NotConnected, ConnectToRegion, DeviceApproval, TwoFactor, Password, SsoToken, Connected, Error }
    public enum DeviceApprovalChannel { Email, KeeperPush, TwoFactor }
    public enum TwoFactorChannel { Other, GoogleAuthenticator, TextMessage, Duo, RSASecurID, KeeperDNA }
    public enum TwoFactorPushAction { None, DuoPush, TextMessage, VoiceCall, RegenerateCode, KeeperPush, ResendEmail, Duo, Email }
    public enum TwoFactorDuration { EveryLogin, Forever }

    public class AuthContext : IAuthContext
    {
        public byte[] DataKey { get; internal set; }
        public RsaPrivateCrtKeyParameters PrivateRsaKey { get; internal set; }
        public ECPrivateKeyParameters PrivateEcKey { get; internal set; }
        public bool ForbidKeyType2 { get; internal set; }
        public bool IsEnterpriseAdmin { get; internal set; }
        public IDictionary<string, object> Enforcements { get; } = new Dictionary<string, object>();
    }

    public class KeeperEndpoint : IKeeperEndpoint
    {
        public KeeperEndpoint(IConfigurationStorage storage, string server)
        {
            Storage = storage;
            Server = server;
            ServerKeyId = storage?.Get().Servers.Get(server)?.ServerKeyId ?? 1;
        }

        internal IConfigurationStorage Storage { get; }
        public string ClientVersion { get; set; }
        public string DeviceName { get; set; }
        public IWebProxy WebProxy { get; set; }
        public string Server { get; }
        public int ServerKeyId { get; internal set; }

        public byte[] EncryptWithKeeperKey(byte[] data, int keyId) =>
            throw new KeeperApiException("server_unavailable", "No server key is available.");
    }

    public static class ProxyExtensions
    {
        public static WebProxy GetWebProxyForCredentials(this Uri proxyUri, string[] authMethods, string username, string password)
        {
            var credentials = new CredentialCache();
            foreach (var method in authMethods ?? new[] { "Basic" })
            {
                credentials.Add(proxyUri, method, new NetworkCredential(username, password));
            }
            return new WebProxy(proxyUri) { Credentials = credentials };
        }
    }

    public abstract class AuthStep : IDisposable
    {
        protected AuthStep(AuthState state)
        {
            State = state;
        }
        public AuthState State { get; }
        public virtual void Dispose() { }
    }

    public class ReadyToLoginStep : AuthStep { public ReadyToLoginStep() : base(AuthState.NotConnected) { } }
    public class ConnectedStep : AuthStep { public ConnectedStep() : base(AuthState.Connected) { } }
    public class SsoTokenStep : AuthStep { public SsoTokenStep() : base(AuthState.SsoToken) { } }

    public class ErrorStep : AuthStep
    {
        public ErrorStep(string message) : base(AuthState.Error)
        {
            Message = message;
        }
        public string Message { get; }
    }

    public class PasswordStep : AuthStep
    {
        private readonly Func<string, Task> _verify;
        public PasswordStep(Func<string, Task> verify) : base(AuthState.Password)
        {
            _verify = verify;
        }
        public Task VerifyPassword(string password) => _verify(password);
    }

    public class DeviceApprovalStep : AuthStep
    {
        public DeviceApprovalStep() : base(AuthState.DeviceApproval) { }
        public DeviceApprovalChannel[] Channels { get; } = new DeviceApprovalChannel[0];
        public Task SendPush(DeviceApprovalChannel channel) => Task.CompletedTask;
        public Task SendCode(DeviceApprovalChannel channel, string code) => Task.CompletedTask;
    }

    public class TwoFactorStep : AuthStep
    {
        public TwoFactorStep() : base(AuthState.TwoFactor) { }
        public TwoFactorChannel DefaultChannel { get; } = TwoFactorChannel.Other;
        public TwoFactorDuration Duration { get; set; }
        public TwoFactorPushAction[] GetChannelPushActions(TwoFactorChannel channel) => new TwoFactorPushAction[0];
        public Task SendPush(TwoFactorPushAction action) => Task.CompletedTask;
        public Task SendCode(TwoFactorChannel channel, string code) => Task.CompletedTask;
    }

    public abstract class AuthCommon : IAuthentication, IDisposable
    {
        protected AuthCommon(KeeperEndpoint endpoint)
        {
            KeeperEndpoint = endpoint;
        }

        internal KeeperEndpoint KeeperEndpoint { get; set; }
        public IKeeperEndpoint Endpoint => KeeperEndpoint;
        public string Username { get; protected set; }
        public byte[] DeviceToken { get; protected set; }
        internal AuthContext Context { get; set; }
        public IAuthContext AuthContext => Context;
        public bool IsAuthenticated() => Context != null;

        protected static Exception NoServer() =>
            new KeeperApiException("server_unavailable", "The cloud server cannot be reached.");

        public virtual Task<TR> ExecuteAuthCommand<TC, TR>(TC command, bool throwOnError = true) where TC : AuthenticatedCommand where TR : KeeperApiResponse =>
            throw NoServer();

        public virtual Task<TResp> ExecuteAuthRest<TReq, TResp>(string endpoint, TReq request, int apiVersion = 0) where TReq : IMessage where TResp : IMessage<TResp>, new() =>
            throw NoServer();

        public virtual Task<IEnumerable<string>> LoadUsersKeys(IEnumerable<string> usernames) => throw NoServer();
        public virtual bool TryGetUserKeys(string username, out UserKeys keys)
        {
            keys = null;
            return false;
        }
        public virtual Task<IEnumerable<string>> LoadTeamKeys(IEnumerable<string> teamUids) => throw NoServer();
        public virtual bool TryGetTeamKeys(string teamUid, out UserKeys keys)
        {
            keys = null;
            return false;
        }

        public virtual Task<global::Authentication.AccountSummaryElements> LoadAccountSummary() => throw NoServer();
        public virtual Task RegisterDataKeyForDevice(global::Authentication.DeviceInfo device) => throw NoServer();
        public virtual Task SetSessionParameter(string name, string value) => throw NoServer();
        public virtual Task SetSessionInactivityTimeout(int minutes) => throw NoServer();

        public IDisposable PushNotifications { get; private set; }
        public void SetPushNotifications(IDisposable pushNotifications) => PushNotifications = pushNotifications;

        public virtual void Dispose()
        {
            Context = null;
        }
    }
}

namespace KeeperSecurity.Authentication.Sync
{
    public interface IAuthSyncCallback
    {
        void OnNextStep();
    }

    public class AuthSync : AuthCommon
    {
        public AuthSync(IConfigurationStorage storage, KeeperEndpoint endpoint = null)
            : base(endpoint ?? new KeeperEndpoint(storage, storage.Get().LastServer))
        {
            Storage = storage;
            Step = new ReadyToLoginStep();
        }

        public IConfigurationStorage Storage { get; }
        public IAuthSyncCallback UiCallback { get; set; }
        public bool ResumeSession { get; set; }
        public bool AlternatePassword { get; set; }
        public AuthStep Step { get; private set; }

        public Task Login(string username, params string[] passwords)
        {
            Username = username;
            throw NoServer();
        }

        public Task<bool> DetectProxy(Action<Uri, string[]> onProxyAuthRequired = null) => throw NoServer();

        public void Cancel()
        {
            Step = new ReadyToLoginStep();
            UiCallback?.OnNextStep();
        }
    }
}

namespace KeeperSecurity.Authentication.Async
{
    public interface IAuthCallback
    {
    }
}
