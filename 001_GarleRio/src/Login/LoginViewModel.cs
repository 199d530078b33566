/*
 * Backs the login screen. It loads local settings, picks Active Directory or LDAP mode by whether
 * a domain controller is found, and starts a background wait for the service endpoint. When that
 * wait sees a connection, it sets IsServiceResolved, which CanLogin requires. Login checks the
 * user name form and calls the service, and it saves settings only on success.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GarleRio.Controls;
using GarleRio.Service;
using GarleRio.UI;
using BrivaLin;
using BrivaLin.Api;
using BrivaLin.Data;

namespace GarleRio.Login
{
    public class LoginViewModel : ContainerViewModel, IPassword
    {
        /// <summary>
        /// Loaded once in the constructor. Several properties read and write it directly, and it is
        /// written to disk only after a successful login.
        /// </summary>
        private readonly LocalSettings _localSettings;
        private readonly ServiceEndpoint _serviceEndpoint;
        /// <summary>
        /// Source for the current connection wait; WaitForConnection replaces it, and the task that
        /// finishes clears it only if it is still the same source.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        private bool _isServiceResolved;

        public LoginViewModel(IServiceResolver container) : base(container)
        {
            _localSettings = LocalSettings.ReadSettings();
            EndpointAddress = _localSettings.EndpointOverride;
            LoginCommand = new CommandHandler(Login, CanLogin);
            EndpointApply = new CommandHandler(ApplyEndpoint);
            CancelSettingsCommand = new CommandHandler(CancelSettings);

            var domainController = SettingsQueryExtensions.GetDomainController();
            // An empty or null controller name means LDAP mode with the global catalog off;
            // otherwise DomainHost is replaced by the controller's name.
            OpenLDAP = string.IsNullOrEmpty(domainController);
            if (!OpenLDAP)
                _localSettings.DomainHost = domainController;
            else
                _localSettings.UseGC = false;

            var version = GetType().Assembly.GetName().Version;
            AppVersion = $"{(string.IsNullOrEmpty(ApiSites.Instance.EnvName) ? "V" : ApiSites.Instance.EnvName)} {version.Major}.{version.Minor}.{version.Build}";

            _serviceEndpoint = Container.Resolve<ServiceEndpoint>();
            DefaultEndpointAddress = _serviceEndpoint.LoadConfigEndpointAddress();
            _serviceEndpoint.EndpointAddressOverride = EndpointAddress;
            IsServiceResolved = false;
            WaitForConnection();
        }

        public string DefaultEndpointAddress { get; }

        public bool IsServiceResolved
        {
            get => _isServiceResolved;
            // Raises PropertyChanged on every set, even with an unchanged value; the background
            // task in WaitForConnection sets it too.
            set
            {
                _isServiceResolved = value;
                OnPropertyChanged(nameof(IsServiceResolved));
            }
        }

        public string AppVersion { get; }

        public string ApplicationName => OpenLDAP ? $"LDAP Bridge" : $"Active Directory Bridge";

        public string UsernameTitle => OpenLDAP ? $"User Common Name" : $"Domain\\User Name";

        public string DomainHost
        {
            get => _localSettings.DomainHost;
            set => _localSettings.DomainHost = value;
        }

        public string EndpointAddress { get; set; }

        public bool UseGlobalCatalog
        {
            get => _localSettings.UseGC;
            set => _localSettings.UseGC = value;
        }

        public bool UseSSL
        {
            get => _localSettings.SSL;
            set => _localSettings.SSL = value;
        }

        public bool OpenLDAP { get; set; }

        public string UserName
        {
            get => _localSettings.UserName ?? "";
            set => _localSettings.UserName = value;
        }

        public string Password { get; set; }

        public System.Collections.Generic.IEnumerable<CertificateIssueItem> CertificateIssueToSuppress => CertificateIssueItem.CertificateIssuesToIgnore;

        public int CertificateIssueLevel
        {
            get => _localSettings.CertificateIssueLevel;
            set => _localSettings.CertificateIssueLevel = value;
        }

        public string ResetConfirmation { get; set; }

        public ICommand LoginCommand { get; }

        public ICommand EndpointApply { get; }

        public ICommand CancelSettingsCommand { get; }

        /// <summary>
        /// Pushes EndpointAddress to the endpoint. Only if a connection was already resolved does
        /// it reset and start a new wait. The reset-file step runs regardless.
        /// </summary>
        private void ApplyEndpoint()
        {
            _serviceEndpoint.EndpointAddressOverride = EndpointAddress;
            if (IsServiceResolved)
            {
                IsServiceResolved = false;
                _serviceEndpoint.Reset();
                WaitForConnection();
            }

            // A null ResetConfirmation sorts below "yes" and is ignored; "YES" also matches. The
            // field is cleared first, so the next Apply does not repeat it.
            if (string.Compare(ResetConfirmation, "yes", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                ResetConfirmation = "";
                var resetFile = Path.Combine(BrivaLin.Settings.BridgeDataFolder, BrivaLin.Settings.ResetSettingsFileName);
                try
                {
                    using (File.Create(resetFile))
                    {
                    }
                }
                catch (Exception e)
                {
                    Container.Resolve<IMessageBoxService>().ShowInfo(new ResultMessage { MsgData = e.Message, MsgType = BrivaLin.Data.KPLib.kpMessageType.MT_ERROR }, MessageBoxButtons.OK);
                }
            }
        }

        private void CancelSettings()
        {
            ResetConfirmation = "";
        }

        private void WaitForConnection()
        {
            if (_tokenSource != null)
            {
                if (_tokenSource.Token.CanBeCanceled)
                    _tokenSource.Cancel();
            }

            var tokenSource = new CancellationTokenSource();
            _tokenSource = tokenSource;

            Task.Run(async () =>
            {
                await _serviceEndpoint.WaitForServiceConnection(tokenSource.Token);
                if (_serviceEndpoint.IsConnected)
                {
                    // Service signalled readiness
                    IsServiceResolved = true;
                    await _serviceEndpoint.ExchangeSessionKey();
                }

                // Clears _tokenSource only if it still holds this task's source. Example: wait A
                // runs, Apply starts wait B, and when A ends, B's source stays.
                Interlocked.CompareExchange(ref _tokenSource, null, tokenSource);
            });
        }

        public async void Login()
        {
            var userName = UserName.Trim();
            if (!OpenLDAP)
            {
                if (userName.Split('\\').Length != 2)
                {
                    var errorMessage = new ResultMessage { Msg = "MSG_057", MsgType = BrivaLin.Data.KPLib.kpMessageType.MT_ERROR };
                    Container.Resolve<IMessageBoxService>().ShowInfo(errorMessage, MessageBoxButtons.OK);
                    return;
                }
            }

            if (await _serviceEndpoint.Login(userName, Password, DomainHost, "", UseSSL, UseGlobalCatalog, CertificateIssueLevel))
            {
                _localSettings.EndpointOverride = _serviceEndpoint.EndpointAddressOverride;
                LocalSettings.WriteSettings(_localSettings);
                Container.Resolve<INavigatorService>().LoggedIn();
            }
            else
            {
                var errorMessage = new ResultMessage { Msg = "MSG_041", MsgType = BrivaLin.Data.KPLib.kpMessageType.MT_ERROR };
                Container.Resolve<IMessageBoxService>().ShowInfo(errorMessage, MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// DomainHost is demanded only in LDAP mode, since Active Directory mode fills it from the
        /// domain controller. Example: LDAP mode with a name and password but an empty host gives
        /// false.
        /// </summary>
        public bool CanLogin()
        {
            // fields must be set and service resolve
            return IsServiceResolved && !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password) &&
                    (!OpenLDAP || !string.IsNullOrEmpty(DomainHost));
        }

        public override void Dispose()
        {
            base.Dispose();
            {
                _tokenSource?.Cancel();
            }
        }
    }
}
