/*
 * A settings view model that binds the LDAP connection fields and the local IP address straight
 * through to the parent settings view model's ClientSettings, raising change notifications so the
 * view refreshes. The register command runs an interactive flow: admin login, enterprise checks,
 * an optional managed-company choice, bridge seat choice and registration, persistent-login and
 * proxy setup, and a privilege check. The resulting bridge settings are then stored. Failures in
 * that flow reach Register as BridgeMessageException with a message code and are shown as an error
 * box. The test command attempts an LDAP bind on a worker thread and reports progress or error.
 */
using GarleRio.Controls;
using KeeperSecurity.Authentication;
using GarleRio.Login;
using GarleRio.Service;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using BrivaLin;
using BrivaLin.Api;
using BrivaLin.Data;
using KeeperSecurity.Utils;

using KeeperSecurity.Configuration;
using KeeperSecurity.Authentication.Async;
using KeeperSecurity.Enterprise;

namespace GarleRio.Settings
{
    /// <summary>
    /// Holds almost no state of its own: apart from UserCount and the testing flag, every property
    /// reads or writes the parent view model's ClientSettings, Bridge or ConnectionStatuses.
    /// </summary>
    public class ConnectionViewModel : SettingsProxyViewModel, IPassword
    {
        public ConnectionViewModel(SettingsViewModel settingsVm) : base(settingsVm)
        {
            RegisterCommand = new CommandHandler(Register);
            // The test command is enabled only while CanTestConnection is true, which is false
            // while PingTest has a bind in progress.
            TestConnectionCommand = new CommandHandler(TestConnection, CanTestConnection);
            CopyServiceIPCommand = new CommandHandler(CopyServiceIPAddress);
        }

        /// <summary>
        /// Returns the parent's own collection, so changes made there show up here without extra
        /// notification.
        /// </summary>
        public ObservableCollection<ConnectionStatus> ConnectionProblems => _settingsVm.ConnectionStatuses;

        public string ServiceIPAddress => _settingsVm.ClientSettings.ServiceIPAddress;
        public bool IsBridgeReady => _settingsVm.IsBridgeReady;


        public string LocalIPAddress
        {
            get => _settingsVm.ClientSettings.LocalIPAddress;
            set
            {
                _settingsVm.ClientSettings.LocalIPAddress = value;
                OnPropertyChanged(nameof(LocalIPAddress));
            }
        }

        public string LDAPHost
        {
            get => _settingsVm.ClientSettings.LDAPHost;
            set
            {
                _settingsVm.ClientSettings.LDAPHost = value;
                OnPropertyChanged(nameof(LDAPHost));
            }
        }

        public ushort LDAPPort
        {
            // The port is stored as a string, and an unparsable or empty value falls back to the
            // default for the current SSL mode; for example, "" with LDAPSSL true gives LdapsPort,
            // and "389x" with SSL off gives LdapPort.
            get => ushort.TryParse(_settingsVm.ClientSettings.LDAPPort, out var port) ? port
                : _settingsVm.ClientSettings.LDAPSSL ? BrivaLin.Settings.LdapsPort
                : BrivaLin.Settings.LdapPort;

            set
            {
                // Zero is stored as an empty string, so the getter then reports the default port
                // instead of 0.
                _settingsVm.ClientSettings.LDAPPort = value > 0 ? $"{value}" : "";
                OnPropertyChanged(nameof(LDAPPort));
            }
        }

        public bool LDAPSSL
        {
            get => _settingsVm.ClientSettings.LDAPSSL;
            set
            {
                _settingsVm.ClientSettings.LDAPSSL = value;
                OnPropertyChanged(nameof(LDAPSSL));
                // CertificateLevelVisible is computed from LDAPSSL, so it needs its own
                // notification when SSL changes.
                OnPropertyChanged(nameof(CertificateLevelVisible));
                // Clears any explicit port, so the port shown switches to the default for the new
                // SSL mode.
                LDAPPort = 0;
            }
        }


        public int CertificateIssueLevel
        {
            get => _settingsVm.ClientSettings.CertificateIssueLevel;
            set
            {
                _settingsVm.ClientSettings.CertificateIssueLevel = value;
                OnPropertyChanged(nameof(CertificateIssueLevel));
            }
        }

        public IEnumerable<CertificateIssueItem> CertificateIssueToSuppress => CertificateIssueItem.CertificateIssuesToIgnore;


        /// <summary>
        /// The certificate level is offered only for an OpenLDAP server reached over SSL.
        /// </summary>
        public bool CertificateLevelVisible => _settingsVm.ClientSettings.LDAPSSL && _settingsVm.ClientSettings.IsOpenLDAP;

        public string LDAPUser
        {
            get => _settingsVm.ClientSettings.LDAPUser;
            set
            {
                _settingsVm.ClientSettings.LDAPUser = value;
                OnPropertyChanged(nameof(LDAPUser));
            }
        }

        public string Password
        {
            get => _settingsVm.ClientSettings.LDAPPass;
            set
            {
                // A null password is stored as "", and surrounding whitespace is removed before
                // storing.
                _settingsVm.ClientSettings.LDAPPass = (value ?? "").Trim();
                OnPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// Null until a bridge has been registered or loaded into the parent view model.
        /// </summary>
        public string CompanyName => _settingsVm.Bridge?.EnterpriseName;

        private int _userCount;
        public int UserCount
        {
            get => _userCount;
            set
            {
                _userCount = value;
                OnPropertyChanged(nameof(UserCount));
            }
        }

        /// <summary>
        /// The captions below switch between Active Directory and OpenLDAP wording based on
        /// IsOpenLDAP.
        /// </summary>
        public string ConnectionTitle =>
            !_settingsVm.ClientSettings.IsOpenLDAP ? "AD Connection" : "LDAP Connection";

        public string DomainNameTitle =>
            !_settingsVm.ClientSettings.IsOpenLDAP ? "Domain Name" : "LDAP Server FQDN";

        public string UserNameTitle =>
            !_settingsVm.ClientSettings.IsOpenLDAP ? "User Name" : "Bind DN";

        public ICommand RegisterCommand { get; }

        public ICommand CopyServiceIPCommand { get; }



        private void CopyServiceIPAddress()
        {
            // Overwrites the user-entered local address with the address reported by the service.
            LocalIPAddress = ServiceIPAddress;
            OnPropertyChanged(nameof(LocalIPAddress));
        }

        /// <summary>
        /// Carries a message code separately from the text; Register shows the code as the message
        /// and the text as its detail.
        /// </summary>
        public class BridgeMessageException : Exception
        {
            public string Code { get; }
            public BridgeMessageException(string code, string message) : base(message)
            {
                Code = code;
            }
        }

        /// <summary>
        /// LoginBridge and SaveBridgeSettings turn their failures into BridgeMessageException, so
        /// this handler displays them. A null result means the user cancelled or was not
        /// authenticated, and nothing is saved.
        /// </summary>
        private async void Register()
        {
            try
            {
                var brgSettings = await LoginBridge();
                if (brgSettings != null)
                {
                    SaveBridgeSettings(brgSettings);
                }
            }
            catch (BridgeMessageException be)
            {
                var rm = new ResultMessage
                {
                    Msg = be.Code,
                    MsgType = KPLib.kpMessageType.Error,
                    MsgData = be.Message
                };
                MsgBoxService.ShowInfo(rm);
            }
        }

        private void SaveBridgeSettings(BridgeSettings brgSettings)
        {
            try
            {
                // Settings are stored through KeeperEndpoint before the parent's Bridge is
                // replaced. If storing throws, the Bridge is left unchanged.
                KeeperEndpoint.SetBridgeSettings(brgSettings);
                _settingsVm.Bridge = brgSettings.Bridge;
                // An empty property name notifies all bindings at once, which refreshes
                // CompanyName and the other values derived from the new bridge.
                OnPropertyChanged("");
            }
            catch (Exception ex)
            {
                throw new BridgeMessageException("MSG_055", ex.Message);
            }
        }

        /// <summary>
        /// Builds the bridge settings with a freshly generated transmission key and the server's
        /// tree key. The server's public key is decoded from base64url, and the bridge is
        /// registered together with LocalIPAddress.
        /// </summary>
        private async Task<BridgeSettings> RegisterBridge(IAuthentication auth, BridgeSeat seat, BridgesResponse response)
        {
            var bridge = new BridgeSettings
            {
                Bridge = seat,
                TreeKey = response.TreeKey,
                TransmissionKey = CryptoUtils.GenerateEncryptionKey()
            };

            var publicKeyBytes = CryptoUtils.Base64UrlDecode(response.PublicKey);
            var response2 = await ApiCommands.RegisterBridge(auth, bridge, publicKeyBytes, response.KeyId, LocalIPAddress);
            if (response2.IsSuccess == false)
            {
                // LoginBridge catches this and rewraps it as a BridgeMessageException with an
                // empty code.
                throw new KeeperPostLoginErrors(response2.resultCode, response2.message);
            }
            // Account details are copied onto the seat only after the server accepts the
            // registration.
            bridge.Bridge.EnterpriseName = response.EnterpriseName;
            bridge.Bridge.AdminAccountName = auth.Username;
            bridge.Bridge.KeeperHost = auth.Endpoint.Server;
            return bridge;
        }

        public ICommand TestConnectionCommand { get; }

        private async void TestConnection()
        {
            await PingTest();
        }

        private bool IsTestingConnection { get; set; }

        private bool CanTestConnection()
        {
            return !IsTestingConnection;
        }

        private async Task PingTest()
        {
            // The bind runs on a thread-pool thread so the UI stays responsive, and the flag is
            // set and cleared on that thread.
            var rm = await Task.Run(() =>
            {
                ResultMessage rm1 = null;
                try
                {
                    IsTestingConnection = true;
                    // A bind that does not throw is reported as a progress message; any exception
                    // from the bind becomes an error message.
                    rm1 = new ResultMessage { Msg = "MSG_016", MsgType = KPLib.kpMessageType.Progress };
                    KPLib.LdapBindPrinciple(_settingsVm.ClientSettings);
                }
                catch (Exception)
                {
                    rm1 = new ResultMessage { Msg = "MSG_017", MsgType = KPLib.kpMessageType.Error };
                }
                finally
                {
                    IsTestingConnection = false;
                }
                return rm1;
            });
            if (rm != null)
            {
                MsgBoxService.ShowInfo(rm);
            }
        }

        /// <summary>
        /// Returns null when the user cancels any overlay or fails to log in. When bridgeSeat is
        /// null, the user picks a seat from the available bridges.
        /// </summary>
        private async Task<BridgeSettings> LoginBridge(BridgeSeat bridgeSeat = null)
        {
            BrivaLin.Settings.EnsureDataFolderExists();
            var configPath = Path.Combine(BrivaLin.Settings.BridgeDataFolder, "bridge.json");
            var storage = new JsonConfigurationStorage(configPath);

            // With a config key, the JSON configuration is encrypted through the protector
            // registered under the "bridge" name; without one, the storage is used unprotected.
            var configKey = _settingsVm.KeeperEndpoint.GetConfigKey();
            if (configKey != null)
            {
                var protections = new ConfigurationProtectionFactory();
                protections.RegisterProtection("bridge", new KeeperEncryptionAesV2Protector(configKey));

                storage.ConfigurationProtection = protections;
                storage.SecurityAlgorithm = "bridge";
            }

            AuthCommon auth = null;
            try
            {
                var loginViewModel = new KeeperLoginViewModel(Container, storage)
                {
                    Username = _settingsVm.Bridge?.AdminAccountName
                };
                var nav = _settingsVm.Container.Resolve<INavigatorService>();
                await nav.DisplayOverlay<KeeperLogin>(loginViewModel);

                auth = loginViewModel.AuthFlow;
                if (auth == null || auth.IsAuthenticated() == false)
                {
                    return null;
                }

                if (auth.AuthContext.IsEnterpriseAdmin == false)
                {
                    throw new BridgeMessageException("MSG_012", null);
                }

                // Persistent login is turned on later in this flow, so an account whose
                // enforcements forbid it is rejected here.
                if (auth.AuthContext.Enforcements?.ContainsKey("restrict_persistent_login") == true)
                {
                    throw new BridgeMessageException("MSG_086", null);
                }
                byte[] treeKey = null;
                int emcEId = 0;

                var enterpriseData = new ManagedCompanyData();
                var enterpriseLoader = new EnterpriseLoader(auth, new[] { enterpriseData });
                await enterpriseLoader.Load();
                // The MSP's own tree key is the default; choosing a managed company replaces it
                // below.
                treeKey = enterpriseLoader.TreeKey;

                if (enterpriseData.ManagedCompanies != null)
                {
                    // Only non-expired managed companies are offered.
                    var mcs = enterpriseData.ManagedCompanies.Where(x => !x.IsExpired)
                        .Select(x => new ManagedCompany(x))
                        .ToList();
                    if (mcs.Count > 0)
                    {
                        foreach (var i in mcs)
                        {
                            if (!string.IsNullOrEmpty(i.ProductId))
                            {
                                var id = i.ProductId;
                                // Product ids are made readable; for example, "businessplus"
                                // becomes "business Plus", then "Business Plus", then "MC Business
                                // Plus".
                                if (id.EndsWith("plus", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    id = id.Substring(0, id.Length - 4);
                                    id += " Plus";
                                }

                                var c = char.ToUpper(id[0]);
                                id = c + id.Substring(1);
                                i.ProductId = $"MC {id}";
                            }
                        }
                        // The entry with EnterpriseId 0 stands for the MSP enterprise itself.
                        // Choosing it keeps the original login and tree key.
                        mcs.Insert(0, new ManagedCompany {EnterpriseId = 0, ProductId = "MSP Enterprise", EnterpriseName = enterpriseLoader.EnterpriseName});

                        var mcViewModel = new ChooseManagedCompanyViewModel(_settingsVm.Container, mcs);
                        await nav.DisplayOverlay<ChooseManagedCompany>(mcViewModel);

                        var mc = mcViewModel.ChosenCompany;
                        if (mc == null) return null;

                        if (mc.EnterpriseId > 0)
                        {
                            var mcAuth = new ManagedCompanyAuth();
                            await mcAuth.LoginToManagedCompany(enterpriseLoader, mc.EnterpriseId);

                            emcEId = mc.EnterpriseId;
                            treeKey = mcAuth.TreeKey;

                            // Every later call, including the final Dispose, uses the
                            // managed-company session. emcEId records which company was chosen.
                            auth = mcAuth;
                        }
                    }
                }

                var response = await ApiCommands.GetAvailableBridges(auth, LocalIPAddress, treeKey);
                if (response.Bridges == null || response.Bridges.Length == 0)
                {
                    // The flow stops when the server offers no bridges for this address and tree
                    // key.
                    throw new BridgeMessageException("MSG_067", null);
                }

                if (bridgeSeat == null)
                {
                    var rbViewModel = new RegisterBridgeViewModel(_settingsVm.Container, response.Bridges);
                    await nav.DisplayOverlay<GarleRio.Login.RegisterBridge>(rbViewModel);
                    if (rbViewModel.ChosenBridge == null) return null;
                    bridgeSeat = rbViewModel.ChosenBridge;
                }

                var brgSettings = await RegisterBridge(auth, bridgeSeat, response);

                var me = await auth.LoadAccountSummary();
                // The account's device list is searched for the device whose encrypted token
                // matches this session's device token. Persistent login and the stored admin
                // credential are set up only when that device is found.
                var device = me.Devices.FirstOrDefault(x => x.EncryptedDeviceToken.SequenceEqual(auth.DeviceToken));
                if (device != null)
                {
                    if (device.EncryptedDataKeyPresent == false)
                    {
                        await auth.RegisterDataKeyForDevice(device);
                    }

                    await auth.SetSessionParameter("persistent_login", "1");
                    // Sets the inactivity timeout to two days, which is 2880 minutes.
                    await auth.SetSessionInactivityTimeout((int) TimeSpan.FromDays(2).TotalMinutes);

                    var adminLoginInfo = BrivaLin.Settings.ToAdminLoginInfo(storage);
                    // 0 means the MSP enterprise was chosen rather than a managed company.
                    adminLoginInfo.McEnterpriseId = emcEId;
                    _settingsVm.KeeperEndpoint.SetAdminCredential(adminLoginInfo);

                    // Before the configuration is written back, the last server's entry is removed
                    // from the server info of the last-used device.
                    var con = storage.Get();
                    var user = con.Users.Get(con.LastLogin);
                    var deviceToken = user?.LastDevice?.DeviceToken;
                    if (deviceToken != null)
                    {
                        var device1 = con.Devices.Get(user.LastDevice.DeviceToken);
                        device1?.ServerInfo.Delete(con.LastServer);
                    }

                    storage.Put(con);
                }

                if (auth.Endpoint is KeeperEndpoint keeperEndpoint)
                {
                    // setup Proxy Server
                    var proxySet = false;
                    if (keeperEndpoint.WebProxy is WebProxy webProxy)
                    {
                        var usr = "";
                        var pwd = "";
                        if (webProxy.Credentials is CredentialCache wpCred)
                        {
                            // Only the first cache entry is examined, because the loop breaks
                            // after it whether or not it is a NetworkCredential.
                            foreach (var item in wpCred)
                            {
                                if (item is NetworkCredential cred)
                                {
                                    usr = cred.UserName;
                                    pwd = cred.Password;
                                }
                                break;
                            }
                        }

                        _settingsVm.KeeperEndpoint.SetProxyCredentials(webProxy.Address.AbsoluteUri, usr, pwd);
                        proxySet = true;
                    }
                    else
                    {
                        // Probes the system proxy with an HTTPS URL on port 443 of the Keeper
                        // server. A returned URI that differs from the probe means a proxy
                        // applies.
                        var sampleUrl = new UriBuilder(auth.Endpoint.Server) { Scheme = Uri.UriSchemeHttps, Port = 443 }.Uri;
                        var webProxyUri = WebRequest.DefaultWebProxy.GetProxy(sampleUrl);
                        if (webProxyUri != sampleUrl)
                        {
                            _settingsVm.KeeperEndpoint.SetProxyCredentials(webProxyUri.AbsoluteUri, "", "");
                            proxySet = true;
                        }
                    }

                    // When no proxy is detected, any previously stored proxy credentials are
                    // removed.
                    if (!proxySet)
                    {
                        _settingsVm.KeeperEndpoint.DeleteProxyCredentials();
                    }
                }

                // The admin must hold manage_teams on the bridge's node. An unsuccessful call or a
                // missing entry gives MSG_081, and a denied entry gives MSG_082.
                var privilegeResponse = await ApiCommands.CheckPrivileges(auth, brgSettings.Bridge.NodeId, new[] {"manage_teams"});
                if (!privilegeResponse.IsSuccess)
                {
                    throw new BridgeMessageException("MSG_081", privilegeResponse.message);
                }

                var bridgeResponse = privilegeResponse.Privileges.FirstOrDefault(x => x.Key == "manage_teams");
                if (bridgeResponse != null)
                {
                    if (!bridgeResponse.Permitted)
                    {
                        throw new BridgeMessageException("MSG_082", privilegeResponse.message);
                    }
                }
                else
                {
                    throw new BridgeMessageException("MSG_081", "Server did not return permission for Manage Teams.  Unable to authorize user.");
                }

                return brgSettings;
            }
            catch (BridgeMessageException)
            {
                // Coded errors pass through unchanged; any other exception is rewrapped with an
                // empty code and its message.
                throw;
            }
            catch (Exception e)
            {
                throw new BridgeMessageException("", e.Message);
            }
            finally
            {
                // Runs on success, cancellation and failure alike. If a managed company was
                // chosen, auth refers to that session here.
                auth?.Dispose();
            }
        }

    }
}
