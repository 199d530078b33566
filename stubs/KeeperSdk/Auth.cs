// Stand-in for the vendor SDK's sign-in classes (KeeperSecurity.Authentication, .Sync, .Async).
// Sign-in is plain: a password, or a resumed session (device token and clone code); no two-factor
// or device approval is asked. Every call that would reach the vendor's server goes to the
// in-process CloudServer, which works on the shared CloudState.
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

        public byte[] EncryptWithKeeperKey(byte[] data, int keyId)
        {
            // Only key id 1 is accepted here, and the data is encrypted with the public half of a
            // key generated on first use and kept in CloudState, unlike the SDK, which encrypts
            // with the vendor's fixed public keys for several key ids.
            if (keyId != CloudServer.ServerKeyId) throw new KeeperApiException("invalid_key_id", $"Unknown server key {keyId}");
            var key = CloudState.Update(state =>
            {
                CloudServer.EnsureKeys(state);
                return CryptoUtils.LoadRsaPrivateKey(CryptoUtils.Base64UrlDecode(state.ServerKey));
            });
            return CryptoUtils.EncryptRsa(data, new RsaKeyParameters(false, key.Modulus, key.PublicExponent));
        }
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

        internal int EnterpriseId { get; set; }
        private readonly Dictionary<string, UserKeys> _userKeys = new Dictionary<string, UserKeys>(StringComparer.InvariantCultureIgnoreCase);
        private readonly Dictionary<string, UserKeys> _teamKeys = new Dictionary<string, UserKeys>();

        internal T OnServer<T>(Func<CloudState, T> action)
        {
            if (Context == null) throw new KeeperApiException("session_token", "Not logged in");
            return CloudState.Update(state =>
            {
                CloudServer.EnsureKeys(state);
                return action(state);
            });
        }

        /// Sets the session of an account; the enterprise is the account's or a managed company's.
        internal void SetSession(CloudAccount account, int enterpriseId)
        {
            Username = account.Username;
            EnterpriseId = enterpriseId;
            Context = new AuthContext
            {
                DataKey = CryptoUtils.Base64UrlDecode(account.DataKey),
                PrivateRsaKey = CryptoUtils.LoadRsaPrivateKey(CryptoUtils.Base64UrlDecode(account.RsaPrivate)),
                PrivateEcKey = CryptoUtils.LoadEcPrivateKey(CryptoUtils.Base64UrlDecode(account.EcPrivate)),
                IsEnterpriseAdmin = account.IsAdmin,
            };
        }

        public virtual Task<TR> ExecuteAuthCommand<TC, TR>(TC command, bool throwOnError = true) where TC : AuthenticatedCommand where TR : KeeperApiResponse
        {
            var rq = CloudServer.ToJson(command);
            var rs = CloudServer.FromJson<TR>(OnServer(state => CloudServer.Execute(state, EnterpriseId, Username, rq)));
            if (throwOnError && !rs.IsSuccess) throw new KeeperApiException(rs.resultCode, rs.message);
            return Task.FromResult(rs);
        }

        public virtual Task<TResp> ExecuteAuthRest<TReq, TResp>(string endpoint, TReq request, int apiVersion = 0) where TReq : IMessage where TResp : IMessage<TResp>, new()
        {
            IMessage rs;
            // Only these two request types are answered here; the endpoint name is used just in
            // the error message and apiVersion is not read, unlike the SDK, which sends any
            // request to the named endpoint of the vendor's server.
            switch (request)
            {
                case global::Enterprise.GetEnterpriseDataKeysRequest _:
                    // Role keys are not kept by this server: no role has one.
                    rs = new global::Enterprise.GetEnterpriseDataKeysResponse();
                    break;
                case global::Authentication.EnterpriseUserAddAliasRequestV2 aliases:
                    rs = OnServer(state =>
                    {
                        var response = new global::Authentication.EnterpriseUserAddAliasResponse();
                        foreach (var rq in aliases.EnterpriseUserAddAliasRequest)
                        {
                            var user = state.Users.FirstOrDefault(x => x.Id == rq.EnterpriseUserId && x.EnterpriseId == EnterpriseId);
                            var taken = state.Users.Any(x => x.Id != rq.EnterpriseUserId && string.Equals(x.Email, rq.Alias, StringComparison.OrdinalIgnoreCase))
                                || state.Links.Any(x => x.Kind == "alias" && x.UserId != rq.EnterpriseUserId && string.Equals(x.Owner, rq.Alias, StringComparison.OrdinalIgnoreCase));
                            var ok = user != null && !taken;
                            if (ok)
                            {
                                state.Links.Add(new CloudLink { Kind = "alias", Owner = rq.Alias, UserId = rq.EnterpriseUserId });
                                if (rq.Primary)
                                {
                                    state.Links.Add(new CloudLink { Kind = "alias", Owner = user.Email, UserId = user.Id });
                                    user.Email = rq.Alias;
                                }
                            }
                            response.Status.Add(new global::Authentication.EnterpriseUserAddAliasStatus { EnterpriseUserId = rq.EnterpriseUserId, Status = ok ? "success" : "alias_taken" });
                        }
                        return response;
                    });
                    break;
                default:
                    throw new KeeperApiException("unknown_endpoint", $"Unknown endpoint: {endpoint}");
            }
            return Task.FromResult((TResp)rs);
        }

        public virtual Task<IEnumerable<string>> LoadUsersKeys(IEnumerable<string> usernames)
        {
            var names = usernames.ToArray();
            var accounts = OnServer(state => state.Accounts.Where(a => names.Contains(a.Username, StringComparer.InvariantCultureIgnoreCase)).ToList());
            foreach (var a in accounts)
            {
                _userKeys[a.Username] = new UserKeys(null, CryptoUtils.Base64UrlDecode(a.RsaPublic), CryptoUtils.Base64UrlDecode(a.EcPublic));
            }
            return Task.FromResult(names.Where(x => !_userKeys.ContainsKey(x)));
        }

        public virtual bool TryGetUserKeys(string username, out UserKeys keys) => _userKeys.TryGetValue(username, out keys);

        public virtual Task<IEnumerable<string>> LoadTeamKeys(IEnumerable<string> teamUids)
        {
            var uids = teamUids.ToArray();
            var teams = OnServer(state => state.Teams.Where(t => t.EnterpriseId == EnterpriseId && uids.Contains(t.Uid) && t.EncryptedTeamKey != null)
                .Select(t => Tuple.Create(t.Uid, t.EncryptedTeamKey, CloudServer.TreeKey(state.Enterprises.First(e => e.Id == EnterpriseId)))).ToList());
            foreach (var t in teams)
            {
                _teamKeys[t.Item1] = new UserKeys(CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(t.Item2), t.Item3), null, null);
            }
            return Task.FromResult(uids.Where(x => !_teamKeys.ContainsKey(x)));
        }

        public virtual bool TryGetTeamKeys(string teamUid, out UserKeys keys) => _teamKeys.TryGetValue(teamUid, out keys);

        public virtual Task<global::Authentication.AccountSummaryElements> LoadAccountSummary() => Task.FromResult(OnServer(state =>
        {
            var summary = new global::Authentication.AccountSummaryElements();
            foreach (var d in state.Devices.Where(x => x.Username == Username))
            {
                summary.Devices.Add(new global::Authentication.DeviceInfo
                {
                    EncryptedDeviceToken = Google.Protobuf.ByteString.CopyFrom(CryptoUtils.Base64UrlDecode(d.Token)),
                    EncryptedDataKeyPresent = d.DataKeyPresent,
                });
            }
            return summary;
        }));

        public virtual Task RegisterDataKeyForDevice(global::Authentication.DeviceInfo device) => Task.FromResult(OnServer(state =>
        {
            var token = device.EncryptedDeviceToken.ToByteArray().Base64UrlEncode();
            foreach (var d in state.Devices.Where(x => x.Token == token)) d.DataKeyPresent = true;
            return true;
        }));

        public virtual Task SetSessionParameter(string name, string value) => Task.FromResult(OnServer(state =>
        {
            var token = DeviceToken.Base64UrlEncode();
            foreach (var d in state.Devices.Where(x => x.Token == token))
            {
                d.SessionParameters = d.SessionParameters ?? new Dictionary<string, string>();
                d.SessionParameters[name] = value;
            }
            return true;
        }));

        public virtual Task SetSessionInactivityTimeout(int minutes) => SetSessionParameter("inactivity_timeout", minutes.ToString());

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
            var configuration = Storage.Get();
            var device = configuration.Devices.Get(configuration.Users.Get(username)?.LastDevice?.DeviceToken);
            var cloneCode = device?.ServerInfo.Get(Endpoint.Server)?.CloneCode;
            var resumed = ResumeSession && cloneCode != null && CloudState.Update(state =>
            {
                CloudServer.EnsureKeys(state);
                var known = state.Devices.FirstOrDefault(x => x.Token == device.DeviceToken && x.Username == username && x.CloneCode == cloneCode);
                if (known == null) return false;
                Connect(state, state.Accounts.First(x => x.Username == username), known);
                return true;
            });
            if (!resumed)
            {
                Step = new PasswordStep(VerifyPassword);
                foreach (var password in passwords)
                {
                    try
                    {
                        VerifyPassword(password).Wait();
                        break;
                    }
                    catch (AggregateException e) when (e.InnerException is KeeperAuthFailed)
                    {
                    }
                }
            }
            UiCallback?.OnNextStep();
            return Task.CompletedTask;
        }

        private Task VerifyPassword(string password)
        {
            var ok = CloudState.Update(state =>
            {
                CloudServer.EnsureKeys(state);
                var account = state.Accounts.FirstOrDefault(x => string.Equals(x.Username, Username, StringComparison.InvariantCultureIgnoreCase));
                if (account == null || account.Password != password) return false;
                var device = new CloudDevice { Token = CryptoUtils.GetRandomBytes(32).Base64UrlEncode(), Username = account.Username };
                state.Devices.Add(device);
                Connect(state, account, device);
                return true;
            });
            if (!ok) throw new KeeperAuthFailed();
            UiCallback?.OnNextStep();
            return Task.CompletedTask;
        }

        /// A new clone code on every connection; the device and clone code go to the configuration storage.
        private void Connect(CloudState state, CloudAccount account, CloudDevice device)
        {
            device.CloneCode = CryptoUtils.GetRandomBytes(16).Base64UrlEncode();
            SetSession(account, account.EnterpriseId);
            DeviceToken = CryptoUtils.Base64UrlDecode(device.Token);
            var configuration = Storage.Get();
            configuration.LastLogin = account.Username;
            configuration.LastServer = Endpoint.Server;
            configuration.Servers.Put(new ServerConfiguration(Endpoint.Server) { ServerKeyId = CloudServer.ServerKeyId });
            var dc = configuration.Devices.Get(device.Token) ?? new DeviceConfiguration(device.Token) { DeviceKey = CryptoUtils.GetRandomBytes(32) };
            dc.ServerInfo.Put(new DeviceServerConfiguration(Endpoint.Server) { CloneCode = device.CloneCode });
            configuration.Devices.Put(dc);
            configuration.Users.Put(new UserConfiguration(account.Username) { Server = Endpoint.Server, LastDevice = new UserDeviceConfiguration(device.Token) });
            Storage.Put(configuration);
            Step = new ConnectedStep();
        }

        /// The in-process server has no proxy in front of it: it is always reachable.
        public Task<bool> DetectProxy(Action<Uri, string[]> onProxyAuthRequired = null) => Task.FromResult(true);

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
