/*
 * Drives the settings screen by keeping two copies of the service settings: _serviceSettings as
 * last read from the service, and _clientSettings as edited through four child screen view models.
 * Comparing the two decides whether the publish button saves edits or runs a cycle. The
 * constructor wires endpoint events and property-change handlers, then waits in the background for
 * the service connection before loading settings and status. Status errors, polling progress and
 * notifications arrive through endpoint events and update status flags, a notifications list and
 * menu badges, with collection changes marshalled to the UI dispatcher. Publish runs its service
 * calls on a worker thread.
 */
namespace GarleRio.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using GarleRio.Service;
    using GarleRio.UI;
    using BrivaLin;
    using BrivaLin.Api;
    using BrivaLin.Data;
    using BrivaLin.Service;
    using BrivaLin.Translations;

    public class SettingsViewModel : ContainerViewModel
    {
        /// <summary>
        /// Settings as last read back from the service; null until the first load, which
        /// CheckChange and LoadUserAttributeList test for.
        /// </summary>
        private ServiceSettings _serviceSettings;
        /// <summary>
        /// Working copy that the child screens edit; it is filled from _serviceSettings with Assign
        /// and, being readonly, never replaced, so the child view models can hold on to it.
        /// </summary>
        public readonly ServiceSettings _clientSettings;
        private readonly ServiceEndpoint _serviceEndpoint;
        private readonly ConfigurationViewModel _configurationViewModel;
        private readonly DirectoryServiceViewModel _directoryViewModel;
        private readonly ConnectionViewModel _accountViewModel;
        private readonly NotificationViewModel _notificationViewModel;

        private int _selectedScreenIndex;
        /// <summary>
        /// -1 means no action is selected; the setter returns it to -1 half a second after each
        /// action.
        /// </summary>
        private int _selectedActionIndex = -1;

        private bool _isPollingInProgress;

        /// <summary>
        /// Rebuilt from scratch by RefreshBridgeStatus on the UI thread.
        /// </summary>
        public readonly ObservableCollection<ConnectionStatus> ConnectionStatuses = new ObservableCollection<ConnectionStatus>();

        private string _syncingStatus;
        private string _syncingProgress;
        private SettingsProxyViewModel _contentViewModel;
        private LocalSettingsStates _localState;
        private int _currentProgress;
        /// <summary>
        /// Set while a delayed CheckChange is pending, so a burst of property changes leads to one
        /// comparison.
        /// </summary>
        private bool _checkPropertyChangedScheduled;
        /// <summary>
        /// Non-null while a delayed RefreshBridgeStatus is pending after a notification; later
        /// notifications in that window don't schedule another.
        /// </summary>
        private CancellationTokenSource _notificationCancellationToken;

        /// <summary>
        /// Child view models receive this instance, and their property changes, like this one's
        /// own, feed CheckSettingsChanged. The connection wait runs on a worker thread, so the
        /// constructor returns before any settings exist; the menu selection and a full property
        /// refresh happen only once the service answers.
        /// </summary>
        public SettingsViewModel(IServiceResolver container) : base(container)
        {
            MenuScreens = new ObservableCollection<MenuItem>
            {
                new MenuItem {IconKey = "account-icon", Text = "Connections", Id = (int)ScreenSet.Accounts},
                new MenuItem {IconKey = "settings-icon", Text = "Configuration", Id = (int)ScreenSet.Configuration},
                new MenuItem {IconKey = "service-icon", Text = "Directory Services", Id = (int)ScreenSet.DirectoryServices},
                new MenuItem {IconKey = "notification-icon", Text = "Notifications", Id = (int)ScreenSet.Notifications},
            };
            MenuActions = new ObservableCollection<MenuItem>
            {
                new MenuItem {IconKey = "log-icon", Text = "Bridge Log", Id = MenuItem.BridgeLogAction},
                new MenuItem {IconKey = "admin-icon", Text = "Admin Console", Id = MenuItem.AdminConsoleAction},
                new MenuItem {IconKey = "help-icon", Text = "User Guide", Id = MenuItem.UserGuideAction},
            };

            var asmVer = GetType().Assembly.GetName().Version;
            AppVersion = (string.IsNullOrEmpty(ApiSites.Instance.EnvName) ? "V" : ApiSites.Instance.EnvName) + string.Format(" {0}.{1}.{2}", asmVer.Major, asmVer.Minor, asmVer.Build);

            ResetCommand = new CommandHandler(Reset, CanReset);
            PublishCommand = new CommandHandler(Publish, CanPublish);

            _serviceEndpoint = Container.Resolve<ServiceEndpoint>();
            _serviceEndpoint.RefreshEvent += Refresh;
            _serviceEndpoint.ServiceErrorEvent += OnServiceError;

            _clientSettings = new ServiceSettings();

            _configurationViewModel = new ConfigurationViewModel(this);
            _directoryViewModel = new DirectoryServiceViewModel(this);
            _accountViewModel = new ConnectionViewModel(this);
            _notificationViewModel = new NotificationViewModel(this);

            PropertyChanged += CheckSettingsChanged;
            _configurationViewModel.PropertyChanged += CheckSettingsChanged;
            _directoryViewModel.PropertyChanged += CheckSettingsChanged;
            _accountViewModel.PropertyChanged += CheckSettingsChanged;
            _notificationViewModel.PropertyChanged += CheckSettingsChanged;

            var tokenSource = new CancellationTokenSource();

            // The token source here is never cancelled, so the wait lasts until the service is
            // reached.
            Task.Run(async () =>
                {
                    await _serviceEndpoint.WaitForServiceConnection(tokenSource.Token);
                    tokenSource = null;

                    IsBridgeServiceOnline = true;

                    _serviceSettings = _serviceEndpoint.GetServiceSettings();
                    _clientSettings.Assign(_serviceSettings);

                    var status = _serviceEndpoint.GetServerStatus();
                    // The first status goes through the same handler as later error events, which
                    // also reloads domains and form data.
                    OnServiceError(status);

                    // Selecting the first menu entry shows its screen; the empty property name
                    // tells bindings to refresh every property.
                    SelectedScreenIndex = 0;
                    OnPropertyChanged("");
                });
        }

        public ICommand ResetCommand { get; }

        public ICommand PublishCommand { get; }

        public string AppVersion { get; }

        public string AppName => _clientSettings.IsOpenLDAP ? "LDAP Bridge" : "Active Directory Bridge";

        internal ServiceSettings ClientSettings 
        { 
            get
            {
                return _clientSettings;
            }
        }

        public SettingsProxyViewModel ContentViewModel
        {
            get
            {
                return _contentViewModel;
            }
            private set
            {
                if (_contentViewModel != value)
                {
                    _contentViewModel = value;
                    OnPropertyChanged(nameof(ContentViewModel));
                }
            }
        }

        public ObservableCollection<MenuItem> MenuActions { get; }
        public ObservableCollection<MenuItem> MenuScreens { get; }
        /// <summary>
        /// Newest first; this class changes it only on the dispatcher, in
        /// ProcessNotificationMessage.
        /// </summary>
        public ObservableCollection<Notification> Notifications { get; } = new ObservableCollection<Notification>();

        public int SelectedScreenIndex
        {
            get
            {
                return _selectedScreenIndex;
            }
            set
            {
                _selectedScreenIndex = value;

                // The child view model is chosen by the entry's Id, not its position, so
                // reordering MenuScreens keeps the mapping; an Id outside ScreenSet clears the
                // content. The index has to be within MenuScreens.
                switch ((ScreenSet)MenuScreens[_selectedScreenIndex].Id)
                {
                    case ScreenSet.Configuration:
                        ContentViewModel = _configurationViewModel;
                        break;
                    case ScreenSet.DirectoryServices:
                        ContentViewModel = _directoryViewModel;
                        break;
                    case ScreenSet.Accounts:
                        ContentViewModel = _accountViewModel;
                        break;
                    case ScreenSet.Notifications:
                        ContentViewModel = _notificationViewModel;
                        break;

                    default:
                        ContentViewModel = null;
                        break;
                }
            }
        }

        public int SelectedActionIndex
        {
            get
            {
                return _selectedActionIndex;
            }
            set
            {
                _selectedActionIndex = value;
                // Each action runs on selection. After 500 ms the index goes back to -1 with a
                // change notification, so the list shows no selection and the same entry can be
                // picked again.
                switch (MenuActions[_selectedActionIndex].Id)
                {
                    case MenuItem.BridgeLogAction:
                        var navigatorService = Container.Resolve<INavigatorService>();
                        navigatorService.DisplayLogWindow();
                        break;
                    case MenuItem.AdminConsoleAction:
                        // Falls back to the default host when Bridge or its host is null, as it is
                        // before SetupFormsInfo has loaded the seat.
                        this.OpenUrl(ApiSites.Instance.GetAdminConsoleUrl(Bridge?.KeeperHost ?? ApiSites.Instance.DefaultHost).ToString());
                        break;
                    case MenuItem.UserGuideAction:
                        this.OpenUrl("https://docs.vendor.example/directory-sync/");
                        break;
                }

                Task.Delay(500).ContinueWith((t)=>
                {
                    _selectedActionIndex = -1;
                    OnPropertyChanged(nameof(SelectedActionIndex));
                });
            }
        }

        public LocalSettingsStates LocalState
        {
            get
            {
                return _localState;
            }
            set
            {
                // PublishButtonText derives from this state, so both change notifications are
                // raised together.
                if (_localState != value)
                {
                    _localState = value;
                    OnPropertyChanged("LocalState");
                    OnPropertyChanged("PublishButtonText");
                }
            }
        }

        public string PublishButtonText
        {
            get
            {
                // Current means there is nothing to save, so the button runs a cycle; every other
                // state saves the edits.
                return (_localState == LocalSettingsStates.Current) ? "Publish" : "Save";
            }
        }

        public bool IsPollingInProgress
        {
            get
            {
                return _isPollingInProgress;
            }
            // CanPublish depends on this flag, and the setter is also called from delay
            // continuations on pool threads, so the command requery is sent to the UI dispatcher.
            set
            {
                if (_isPollingInProgress != value)
                {
                    _isPollingInProgress = value;
                    OnPropertyChanged(nameof(IsPollingInProgress));

                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            CommandManager.InvalidateRequerySuggested();
                        }));
                }
            }
        }

        /// <summary>
        /// Raises no change notification; Publish sets it and requeries commands itself so that
        /// CanPublish sees it.
        /// </summary>
        public bool IsWaitingServiceResponse { get; set; }

        public string SyncingStatus
        {
            get
            {
                return _syncingStatus;
            }
            set
            {
                _syncingStatus = value;
                OnPropertyChanged(nameof(SyncingStatus));
            }
        }

        public string SyncingProgress
        {
            get
            {
                return _syncingProgress;
            }
            set
            {
                _syncingProgress = value;
                OnPropertyChanged(nameof(SyncingProgress));
            }
        }

        /// <summary>
        /// Dispatches endpoint refresh events. Polling progress goes to ProcessPollingMessage. A
        /// notification either carries a Notification object or, for the RemoveTeamNotification
        /// message, becomes a team-import notification with no title or description, which removes
        /// an existing one without adding a new entry.
        /// </summary>
        private void Refresh(RefreshType mode, object dataObject, string message)
        {
            switch (mode)
            {
                case RefreshType.Polling:
                    // A dataObject that isn't an int becomes null, which ProcessPollingMessage
                    // shows as 0 progress.
                    this.ProcessPollingMessage(dataObject as int?, message);
                    break;
                case RefreshType.Notification:
                    if (dataObject != null)
                    {
                        ProcessNotificationMessage(dataObject as Notification);
                    }
                    else if (!string.IsNullOrEmpty(message))
                    {
                        if (message == "RemoveTeamNotification")
                        {
                            ProcessNotificationMessage(new Notification()
                            {
                                Type = NotificationTypes.PotentialTeamImport
                            });
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Set once the first connection wait completes; nothing in this class sets it back to
        /// false.
        /// </summary>
        public bool IsBridgeServiceOnline { get; set; }

        public bool IsDirectoryServiceOnline { get; set; }

        public bool IsKeeperServiceOnline { get; set; }

        public string KeeperStatusText { get; set; }

        public string ActiveDirectoryStatusText { get; set; }

        /// <summary>
        /// All three flags must be true; CheckChange uses this to force SaveRequired.
        /// </summary>
        public bool IsBridgeReady
        {
            get
            {
                return IsBridgeServiceOnline && IsDirectoryServiceOnline && IsKeeperServiceOnline;
            }
        }

        /// <summary>
        /// Reads ServiceErrorType as bit flags. One flag alone sets the cloud status, and for the
        /// directory status a Directory error takes precedence over a Login error. For example,
        /// Directory plus Login yields OFFLINE, Login alone gives LOGINERR, and 0 marks both
        /// online.
        /// </summary>
        private void OnServiceError(ServiceErrorType type)
        {
            var translations = kpBridgeTranslation.translations[kpBridgeTranslation.GetLanguageKey()];
            if ((type & ServiceErrorType.Keeper) > 0)
            {
                IsKeeperServiceOnline = false;
                KeeperStatusText = translations["KPOFFLINE"].ToString();
            }
            else
            {
                IsKeeperServiceOnline = true;
                KeeperStatusText = translations["ONLINE"].ToString();
            }

            if ((type & ServiceErrorType.Directory) > 0)
            {
                IsDirectoryServiceOnline = false;
                ActiveDirectoryStatusText = translations["OFFLINE"].ToString();
            }
            else if ((type & ServiceErrorType.Login) > 0)
            {
                IsDirectoryServiceOnline = false;
                ActiveDirectoryStatusText = translations["LOGINERR"].ToString();
            }
            else
            {
                IsDirectoryServiceOnline = true;
                ActiveDirectoryStatusText = translations["ONLINE"].ToString();
            }


            OnPropertyChanged(nameof(IsKeeperServiceOnline));
            OnPropertyChanged(nameof(IsDirectoryServiceOnline));
            OnPropertyChanged(nameof(KeeperStatusText));
            OnPropertyChanged(nameof(ActiveDirectoryStatusText));

            // Every status change also re-reads settings, reloads the domain list and rebuilds
            // form data on a worker thread; that chain ends in RefreshBridgeStatus.
            Task.Run(async () =>
            {
                _serviceSettings = _serviceEndpoint.GetServiceSettings();
                await _directoryViewModel.ReloadDomainList(false);
                SetupFormsInfo();
            });
        }

        /// <summary>
        /// After confirmation, throws away local edits by re-reading the service settings into the
        /// working copy and refreshing status; any exception while doing so shows the MSG_055
        /// error.
        /// </summary>
        private async void Reset()
        {
            var result = await MsgBoxService.ShowDialog(new ResultMessage() { Msg = "MSG_054", MsgType = KPLib.kpMessageType.Confirm }, MessageBoxButtons.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _serviceSettings = _serviceEndpoint.GetServiceSettings();
                    _clientSettings.Assign(_serviceSettings);
                    var status = _serviceEndpoint.GetServerStatus();
                    OnServiceError(status);
                }
                catch (Exception) {
                    MsgBoxService.ShowInfo(new ResultMessage() { Msg = "MSG_055", MsgType = KPLib.kpMessageType.Error }, MessageBoxButtons.OK);
                }
            }
        }

        private bool CanReset()
        {
            return true;
        }

        /// <summary>
        /// Chooses the work by LocalState. With nothing unsaved it confirms and runs a cycle;
        /// otherwise it asks about blank filters, if there are any, and saves the working copy.
        /// Declining a dialog leaves publishAction null, so nothing runs; otherwise the action runs
        /// on a worker thread while IsWaitingServiceResponse disables the command.
        /// </summary>
        private async void Publish()
        {
            Action publishAction = null;
            if (LocalState == LocalSettingsStates.Current)
            {
                var result = await MsgBoxService.ShowDialog(new ResultMessage() { Msg = "MSG_069", MsgType = KPLib.kpMessageType.Confirm }, MessageBoxButtons.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    publishAction = () =>
                    {
                        // ZeroOverride applies to one cycle: it is read, cleared, and then passed
                        // to the cycle.
                        var zeroOverride = _configurationViewModel.ZeroOverride;
                        _configurationViewModel.ZeroOverride = false;

                        KeeperEndpoint.RunCycle(zeroOverride);
                    };
                }
            }
            else
            {
                // Without blank filters the save goes ahead without asking.
                var result = MessageBoxResult.Yes;
                if (CheckForBlankFilters())
                {
                    result = await MsgBoxService.ShowDialog(new ResultMessage() { Msg = "MSG_074", MsgType = KPLib.kpMessageType.Confirm }, MessageBoxButtons.YesNo);
                }
                if(result == MessageBoxResult.Yes)
                {
                    publishAction = () =>
                    {
                        // changes have been confirmed, save to service
                        KeeperEndpoint.SetServiceSettings(_clientSettings);

                        // reload to check service got the settings
                        _serviceSettings = KeeperEndpoint.GetServiceSettings();
                        // Reading back and assigning makes the working copy match what the service
                        // holds, so the next CheckChange finds them equal when the bridge is
                        // ready.
                        _clientSettings.Assign(_serviceSettings);
                    };
                }
            }

            if (publishAction != null)
            {
                try
                {
                    IsWaitingServiceResponse = true;
                    CommandManager.InvalidateRequerySuggested();

                    await Task.Run(() =>
                    {
                        publishAction();
                    });

                    CommandManager.InvalidateRequerySuggested();
                    // An empty name refreshes every binding and raises PropertyChanged, which
                    // schedules CheckChange.
                    OnPropertyChanged("");
                }
                catch
                {
                    MsgBoxService.ShowInfo(new ResultMessage() { Msg = "MSG_055", MsgType = KPLib.kpMessageType.Error }, MessageBoxButtons.OK);
                }
                finally
                {
                    this.IsWaitingServiceResponse = false;
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Blocks while a publish is running, and blocks starting a new cycle while polling is
        /// active; saving edits stays possible during polling.
        /// </summary>
        private bool CanPublish()
        {
            if (IsWaitingServiceResponse)
            {
                return false;
            }

            if (LocalState == LocalSettingsStates.Current && IsPollingInProgress)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing before the first settings load. When any of the three services is offline,
        /// LocalState is SaveRequired whatever the edits; otherwise Equals on the two copies
        /// decides between Current and NotCurrent.
        /// </summary>
        private void CheckChange()
        {
            if (_serviceSettings != null)
            {
                if (IsBridgeReady)
                {
                    LocalState = _serviceSettings.Equals(_clientSettings) ? LocalSettingsStates.Current : LocalSettingsStates.NotCurrent;
                }
                else
                {
                    LocalState = LocalSettingsStates.SaveRequired;
                }
            }
        }

        /// <summary>
        /// The first change schedules CheckChange after 100 ms, and later changes inside that
        /// window are absorbed because the flag stays set until the delay ends. LocalState's own
        /// notifications come back here too, but a repeated check leaves LocalState unchanged and
        /// raises nothing, so the cycle stops.
        /// </summary>
        private void CheckSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            lock (this)
            {
                if (!_checkPropertyChangedScheduled)
                {
                    _checkPropertyChangedScheduled = true;

                    Task.Run(async () =>
                    {
                        await Task.Delay(100);
                        _checkPropertyChangedScheduled = false;

                        CheckChange();
                    });
                }
            }
        }

        /// <summary>
        /// Unsubscribes from the endpoint events so the endpoint no longer references this view
        /// model.
        /// </summary>
        public override void Dispose()
        {
            _configurationViewModel.PropertyChanged -= CheckSettingsChanged;
            _directoryViewModel.PropertyChanged -= CheckSettingsChanged;
            _accountViewModel.PropertyChanged -= CheckSettingsChanged;
            _notificationViewModel.PropertyChanged -= CheckSettingsChanged;
            PropertyChanged -= CheckSettingsChanged;

            _serviceEndpoint.RefreshEvent -= Refresh;
            _serviceEndpoint.ServiceErrorEvent -= OnServiceError;
            base.Dispose();
        }

        public bool DomainsAreLoading { get; set; }

        public BridgeSeat Bridge { get; set; }

        /// <summary>
        /// Needs loaded settings and an online directory. It fills the attribute list sorted with
        /// the default string comparer, and takes the value of the first ADAttributes entry named
        /// EMail, leaving MailAttribute unchanged when there is none.
        /// </summary>
        private void LoadUserAttributeList()
        {
            if (_serviceSettings != null && IsDirectoryServiceOnline)
            {
                var attributeList = _serviceSettings.GetSchemaAttributes("User").ToList();
                attributeList.Sort();
                _configurationViewModel.UserAttributes = new ObservableCollection<string>(attributeList);

                var mailAttribute = _serviceSettings.ADAttributes?.Where(a => a.Attribute == "EMail")
                       .FirstOrDefault();

                if (mailAttribute != null)
                {
                   _configurationViewModel.MailAttribute = mailAttribute.Value;
                }
            }
        }

        /// <summary>
        /// True when any domain has a blank or whitespace node, role, team or user filter; an empty
        /// domain list gives false.
        /// </summary>
        private bool CheckForBlankFilters()
        {
            foreach (var domain in _clientSettings.Domains)
            {
                if (
                    string.IsNullOrWhiteSpace(domain.NodeFilter) ||
                    string.IsNullOrWhiteSpace(domain.RoleFilter) ||
                    string.IsNullOrWhiteSpace(domain.TeamFilter) ||
                    string.IsNullOrWhiteSpace(domain.UserFilter)
                    )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Posts an upgrade notification only when the check succeeds with the upgrade_available
        /// code; Data is read as the version text.
        /// </summary>
        private void CheckClientVersion()
        {
            string version_requirement = string.Empty;
            var result = KPLib.UpgradeCheck();
            version_requirement = result.Data as string;

            if(result.Success && result.Code == "upgrade_available")
            {
                SendUpgradeNotification("New Version Available", "A new version (" + version_requirement + ") of NorraRa is available for download.");
            }
        }

        /// <summary>
        /// Goes through Refresh like an endpoint notification, so it replaces an earlier upgrade
        /// notice in the list.
        /// </summary>
        private void SendUpgradeNotification(string title, string description)
        {
            var notification = new Notification()
            {
                Type = NotificationTypes.UpgradeAvailable,
                Title = title,
                Description = description,
                DateTimeStamp = DateTime.Now
            };

            Refresh(RefreshType.Notification, notification, string.Empty);
        }

        /// <summary>
        /// Called on a worker thread after each status change. It presets the LDAP host from the
        /// domain controller lookup when empty, loads the seat and user count and the attributes,
        /// requests polling status, checks for upgrades and rebuilds the status list. Then it
        /// refreshes all bindings of this view model and three of its children.
        /// </summary>
        private void SetupFormsInfo()
        {
            // preset with the aquired DNS lookup 
            if (string.IsNullOrEmpty(ClientSettings.LDAPHost))
            {
                var dns = SettingsQueryExtensions.GetDomainController();
                if (!string.IsNullOrEmpty(dns))
                {
                    ClientSettings.LDAPHost = dns;
                }
            }

            Bridge = KeeperEndpoint.GetBridgeSeat();
            _accountViewModel.UserCount = KeeperEndpoint.GetKeeperEntUserCount();

            LoadUserAttributeList();

            KeeperEndpoint.RequestPollingStatus();

            CheckClientVersion();

            RefreshBridgeStatus();

            OnPropertyChanged("");
            _configurationViewModel.OnPropertyChanged("");
            _directoryViewModel.OnPropertyChanged("");
            _accountViewModel.OnPropertyChanged("");
        }

        /// <summary>
        /// Maps polling messages to the status bar. Start and other progress messages mark polling
        /// active and show the progress as a percent: for example, 42 gives "42%" and null gives
        /// "0%". Sleeping ends the cycle, and InProgress only shows the MSG_061 info box on the UI
        /// thread without changing state.
        /// </summary>
        private void ProcessPollingMessage(int? progress, string message)
        {
            switch (message)
            {
                case "InProgress":
                    var result = new ResultMessage() { Msg = "MSG_061", MsgType = KPLib.kpMessageType.Info };
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var mbx = Container.Resolve<IMessageBoxService>();
                        if (mbx != null) 
                            mbx.ShowInfo(result, MessageBoxButtons.OK);
                    });
                    break;
                case "Start":
                    _currentProgress = 0;
                    IsPollingInProgress = true;
                    SyncingStatus = "Polling cycle starting...";
                    _currentProgress = progress ?? 0;
                    SyncingProgress = string.Format("{0}%", _currentProgress);
                    break;
                case "Sleeping":
                    SyncingStatus = message;
                    SyncingProgress = "100%";

                    // Leaves 100% visible for one second before clearing the polling state; the
                    // user count is re-read right away when each cycle ends.
                    Task.Delay(1000).ContinueWith((t) =>
                    {
                        IsPollingInProgress = false;
                        SyncingStatus = "";
                        SyncingProgress = "";
                    });

                    _accountViewModel.UserCount = KeeperEndpoint.GetKeeperEntUserCount();
                    return;
                default:
                    if (!IsPollingInProgress)
                    {
                        IsPollingInProgress = true;
                    }
                    SyncingStatus = message;
                    _currentProgress = progress ?? 0;
                    SyncingProgress = string.Format("{0}%", _currentProgress);
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the status list on the UI thread and uses the failure count as the badge of the
        /// connections menu entry; the notifications entry's badge is the number of notifications.
        /// With the bridge service offline, one failure row is listed, giving 1 alert; otherwise
        /// directory and cloud rows are added, giving 0 to 2 alerts.
        /// </summary>
        internal void RefreshBridgeStatus()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ConnectionStatuses.Clear();

                var alerts = 0;

                if (!IsBridgeServiceOnline)
                {
                    alerts++;

                    ConnectionStatuses.Add(new ConnectionStatus()
                    {
                        Area = "Keeper Service",
                        Text = "Not Started",
                        IsFailure = true
                    });
                }
                else
                {
                    var adStatus = new ConnectionStatus()
                    {
                        Area = "Directory Service",
                        Text = ActiveDirectoryStatusText,
                    };

                    if (!IsDirectoryServiceOnline)
                    {
                        adStatus.IsFailure = true;
                        alerts++;
                    }
                    ConnectionStatuses.Add(adStatus);

                    var keeperStatus = new ConnectionStatus()
                    {
                        Area = "Keeper Cloud",
                        Text = KeeperStatusText
                    };

                    if (!IsKeeperServiceOnline)
                    {
                        keeperStatus.IsFailure = true;
                        alerts++;
                    }
                    ConnectionStatuses.Add(keeperStatus);

                    OnPropertyChanged(nameof(ConnectionStatuses));
                }



                var menu = MenuScreens
                    .Where(x => x.Id == (int)ScreenSet.Accounts)
                    .FirstOrDefault();

                if (menu != null) menu.NotificationCount = alerts;

                var notificationMenu = MenuScreens
                    .Where(x => x.Id == (int)ScreenSet.Notifications)
                    .FirstOrDefault();

                if (notificationMenu != null) notificationMenu.NotificationCount = this.Notifications.Count;

                OnPropertyChanged(nameof(IsBridgeReady));
            }));
        }

        /// <summary>
        /// For the three single-instance types, the first notification of the same type is removed
        /// before inserting, so this path keeps at most one of each. A notification with neither
        /// title nor description only removes. A badge refresh is then scheduled 500 ms later, and
        /// notifications inside that window share it.
        /// </summary>
        private void ProcessNotificationMessage(Notification notification)
        {
            if (notification == null)
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                // The collection is read and changed on the UI thread alone.
                Notification toRemove = null;
                switch (notification.Type)
                {
                    case NotificationTypes.UpgradeAvailable:
                    case NotificationTypes.PotentialTeamImport:
                    case NotificationTypes.NewUserImport:
                        toRemove = this.Notifications.Where(n => n.Type == notification.Type).FirstOrDefault();
                        break;
                }

                if (toRemove != null)
                {
                    this.Notifications.Remove(toRemove);
                }
                if (!string.IsNullOrEmpty(notification.Title) || !string.IsNullOrEmpty(notification.Description))
                {
                    this.Notifications.Insert(0, notification);
                }
            }));

            lock (this)
            {
                if (_notificationCancellationToken == null)
                {
                    _notificationCancellationToken = new CancellationTokenSource();

                    Task.Delay(500, _notificationCancellationToken.Token)
                    .ContinueWith((t) =>
                    {
                        lock (this)
                        {
                            _notificationCancellationToken = null;
                        }
                        RefreshBridgeStatus();
                    });
                }
            }
        }

        /// <summary>
        /// Opens the address through the shell, so the system's default handler is used; any
        /// exception from starting it is ignored.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }
    }
}
