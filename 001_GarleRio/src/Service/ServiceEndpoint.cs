/*
 * The console's one connection to the bridge service: a duplex WCF client on the app.config
 * endpoint (or an address the user typed) that receives the service's callbacks as events. After
 * the session key exchange, the secrets that cross the wire (passwords, keys) go AES-GCM encrypted
 * under that key, as KeeperService expects; without a key they go as they are.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarleRio.ZenviFenReference;
using IKeeperServiceCallback = GarleRio.ZenviFenReference.IKeeperServiceCallback;
using BrivaLin;
using KeeperSecurity.Utils;

namespace GarleRio.Service
{
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServiceEndpoint : IKeeperServiceCallback
    {
        /// <summary>
        /// The name of the client endpoint in app.config, whose address is the default.
        /// </summary>
        private const string EndpointName = "KeeperService";

        private KeeperServiceClient _client;
        private byte[] _sessionKey;

        public event Action<int, string> ShutdownEvent;
        public event Action<RefreshType, object, string> RefreshEvent;
        public event Action<ServiceErrorType> ServiceErrorEvent;
        public event Action<SeverityLevel, string> LogMessageEvent;

        /// <summary>
        /// Empty or null means the address in app.config.
        /// </summary>
        public string EndpointAddressOverride { get; set; }

        /// <summary>
        /// True once the session is open on the service.
        /// </summary>
        public bool IsConnected { get; private set; }

        private static ChannelEndpointElement LoadConfigEndpoint()
        {
            var section = ConfigurationManager.GetSection("system.serviceModel/client") as ClientSection;
            return section?.Endpoints.Cast<ChannelEndpointElement>().FirstOrDefault(x => x.Name == EndpointName);
        }

        public string LoadConfigEndpointAddress() => LoadConfigEndpoint()?.Address?.ToString();

        /// <summary>
        /// Tries to open a session every few seconds until one is open. Cancelling throws
        /// TaskCanceledException.
        /// </summary>
        public async Task WaitForServiceConnection(CancellationToken token)
        {
            while (!IsConnected)
            {
                try
                {
                    await Task.Run(() => Connect(), token);
                }
                catch (Exception e) when (!(e is TaskCanceledException))
                {
                    Reset();
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }
            }
        }

        /// <summary>
        /// The binding is built from the endpoint's netTcp binding configuration rather than by the
        /// endpoint's name: Mono finds a named endpoint's contract by scanning every loaded assembly's
        /// types, which fails where this assembly's WPF types cannot load.
        /// </summary>
        private void Connect()
        {
            var config = LoadConfigEndpoint();
            var address = string.IsNullOrEmpty(EndpointAddressOverride) ? config.Address.ToString() : EndpointAddressOverride;
            var client = new KeeperServiceClient(new InstanceContext(this), new NetTcpBinding(config.BindingConfiguration), new EndpointAddress(address));
            KnownTypesSerializerBehavior.Apply(client.Endpoint.Contract);
            client.Open();
            _client = client;
            client.OpenSession();
            IsConnected = true;
        }

        /// <summary>
        /// Drops the channel, faulted or not, and the session key.
        /// </summary>
        public void Reset()
        {
            var client = _client;
            _client = null;
            IsConnected = false;
            _sessionKey = null;
            client?.Abort();
        }

        public Task ExchangeSessionKey()
        {
            return Task.Run(() =>
            {
                var key = CryptoUtils.GenerateEncryptionKey();
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportCspBlob(CryptoUtils.Base64UrlDecode(_client.GetPublicKey()));
                    if (_client.SetSessionKey(rsa.Encrypt(key, true).Base64UrlEncode()))
                    {
                        _sessionKey = key;
                    }
                }
            });
        }

        private string EncryptText(string text)
        {
            if (_sessionKey == null || string.IsNullOrEmpty(text)) return text;
            return CryptoUtils.EncryptAesV2(Encoding.UTF8.GetBytes(text), _sessionKey, 12).Base64UrlEncode();
        }

        private byte[] EncryptBytes(byte[] data)
        {
            if (_sessionKey == null || data == null) return data;
            return CryptoUtils.EncryptAesV2(data, _sessionKey, 12);
        }

        public Task<bool> Login(string user, string pwd, string ldapServer, string ldapPort, bool ssl, bool useGC, int certLevel)
        {
            return Task.Run(() => _client.Login(user, EncryptText(pwd), ldapServer, ldapPort, ssl, useGC, certLevel));
        }

        public ServiceSettings GetServiceSettings()
        {
            var settings = _client.GetEnterpriseSettings();
            if (_sessionKey != null && !string.IsNullOrEmpty(settings.LDAPPass))
            {
                settings.LDAPPass = Encoding.UTF8.GetString(CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(settings.LDAPPass), _sessionKey, 12));
            }
            return new ServiceSettings(settings);
        }

        public void SetServiceSettings(ServiceSettings settings)
        {
            var enterpriseSettings = new EnterpriseSettings(settings);
            enterpriseSettings.LDAPPass = EncryptText(enterpriseSettings.LDAPPass);
            _client.SetEnterpriseSettings(enterpriseSettings);
        }

        public ServiceErrorType GetServerStatus() => _client.GetStatus();

        public void RunCycle(bool zeroOverride) => _client.RunCycle(zeroOverride);

        public int GetKeeperEntUserCount() => _client.GetKeeperUserCount();

        public void RequestPollingStatus() => _client.RequestPollingStatus();

        public BridgeSeat GetBridgeSeat()
        {
            var seat = _client.GetBridgeSettings()?.Bridge;
            if (seat == null) return null;
            return new BridgeSeat
            {
                BridgeId = seat.BridgeId,
                NodeId = seat.NodeId,
                NodeData = seat.NodeData,
                EnterpriseName = seat.EnterpriseName,
                AdminAccountName = seat.AdminAccountName,
                NodeName = seat.NodeName,
                KeeperHost = seat.KeeperHost,
            };
        }

        public void SetBridgeSettings(BridgeSettings settings)
        {
            var seat = settings.Bridge ?? new BridgeSeat();
            _client.SetBridgeSettings(new EntBridgeSettings
            {
                TreeKey = EncryptBytes(settings.TreeKey),
                TransmissionKey = EncryptBytes(settings.TransmissionKey),
                Bridge = new EntBridgeSeat
                {
                    BridgeId = seat.BridgeId,
                    NodeId = seat.NodeId,
                    NodeData = seat.NodeData,
                    EnterpriseName = seat.EnterpriseName,
                    AdminAccountName = seat.AdminAccountName,
                    NodeName = seat.NodeName,
                    KeeperHost = seat.KeeperHost,
                },
            });
        }

        /// <summary>
        /// Null when the service has no key to give, or no session key was exchanged.
        /// </summary>
        public byte[] GetConfigKey()
        {
            var data = _client.GetConfigKey();
            if (_sessionKey == null || data == null || data.Length == 0) return null;
            return CryptoUtils.DecryptAesV2(data, _sessionKey, 12);
        }

        public void SetAdminCredential(KeeperAdminLoginInfo loginInfo)
        {
            loginInfo.DevicePrivateKey = EncryptBytes(loginInfo.DevicePrivateKey);
            _client.SetAdminCredential(loginInfo);
        }

        public void SetProxyCredentials(string url, string user, string pwd) => _client.SetProxyCredentials(url, user, EncryptText(pwd));

        public void DeleteProxyCredentials() => _client.DeleteProxyCredentials();

        #region IKeeperServiceCallback

        void IKeeperServiceCallback.HeartBeat()
        {
        }

        void IKeeperServiceCallback.LogMessage(SeverityLevel severity, string message) => LogMessageEvent?.Invoke(severity, message);

        void IKeeperServiceCallback.Shutdown(int seconds, string reason) => ShutdownEvent?.Invoke(seconds, reason);

        void IKeeperServiceCallback.Refresh(RefreshType mode, object dataObject, string message) => RefreshEvent?.Invoke(mode, dataObject, message);

        void IKeeperServiceCallback.ServiceError(ServiceErrorType type) => ServiceErrorEvent?.Invoke(type);

        #endregion
    }
}
