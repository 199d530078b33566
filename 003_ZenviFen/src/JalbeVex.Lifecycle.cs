/*
 * Starts and stops the bridge service. OnStart wipes the data files when a reset marker exists,
 * opens or creates the SQLite database and checks its tables, and loads the service and bridge
 * settings. It then opens the WCF host on its own thread, arms the polling and upgrade-check
 * timers and, in a background task, binds to the directory and reloads statistics. When the
 * database or the service settings are not usable, it stops the service instead. Polling runs as
 * one thread per cycle, rearmed through the one-shot timer after ThreadDone. A host that closes
 * unexpectedly is rebuilt up to MaxRetries times.
 */
using BrivaLin;
using BrivaLin.Data;
using ZenviFen.DataAccess;
using KeeperDirectoryServices;
using KeeperDirectoryServices.DataAccess;
using KeeperSecurity.Enterprise;
using System;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ZenviFen.KeeperApi;

namespace ZenviFen
{
    public partial class JalbeVex : ServiceBase, IKeeperServiceV1
    {
        protected override void OnStart(string[] args)
        {
            _eventLog.Source = "JalbeVex";
            // JalbeVex_ThreadDone is attached before any polling thread can start, so the first
            // finished cycle already rearms the timer.
            ThreadDone += JalbeVex_ThreadDone;

            WriteLog("Starting Keeper Enterprise Bridge Service...", string.Empty, EventLogEntryType.Information);
            WriteLog("Connecting to DB...", string.Empty, EventLogEntryType.Information);
            // Starts as notexists so that a failure anywhere in the database block below leaves
            // the service on the halt path.
            StorageManager.DbStatus dbStatus = StorageManager.DbStatus.notexists;

            Settings.EnsureDataFolderExists();
            var dbName = Path.Combine(Settings.BridgeDataFolder, DatabaseFileName);
            var settingsReset = Path.Combine(Settings.BridgeDataFolder, Settings.ResetSettingsFileName);

            // A reset marker wipes the database and the values file, so the block below creates an
            // empty database. The marker is deleted first, so the wipe happens on this start only.
            // File.Delete does not throw for a file that is absent.
            if (File.Exists(settingsReset))
            {
                File.Delete(settingsReset);
                File.Delete(dbName);
                var keeperValues = Path.Combine(Settings.BridgeDataFolder, ServiceSettingsExtensions.KeeperValuesFile);
                File.Delete(keeperValues);
            }

            try
            {
                if (!File.Exists(dbName))
                {
                    WriteLog("DB not found, creating new database...", string.Empty, EventLogEntryType.Information);
                    // CreateFile only makes an empty file; the tables are checked, and their state
                    // is reported, by ValidateDBTables.
                    SQLiteConnection.CreateFile(dbName);
                }

                DbConnection = new SQLiteConnection("Data Source=" + dbName + ";Version=3;");

                WriteLog("Validating DB Tables...", string.Empty, EventLogEntryType.Information);
                ResultObject dbValid = StorageManager.ValidateDBTables(DbConnection);

                // ValidateDBTables returns its status in Data. Only ready lets the start go on;
                // any other value is logged here and later halts the service.
                dbStatus = (StorageManager.DbStatus)dbValid.Data;

                WriteLog($"DB Validation result: {dbStatus}", "", EventLogEntryType.Information);

                if (dbStatus != StorageManager.DbStatus.ready)
                {
                    WriteLog("DB table validation failed: " + dbValid.Message, "local_failure", EventLogEntryType.Error);
                }
                else
                {
                    WriteLog("DB validation Successful...", string.Empty, EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                WriteLog("Failed Opening DB: " + ex.Message, "local_failure", EventLogEntryType.Error);
            }

            ResolveIpAddress();

            if (dbStatus == StorageManager.DbStatus.ready)
            {
                WriteLog("Reading Service Settings...", "", EventLogEntryType.Information);
                // The stored settings are wrapped only when they implement IServiceSettings. Null
                // or any other type leaves _svcSettings null, which halts the service with the
                // error logged below.
                _svcSettings = StorageManager.GetSvcSettings(DbConnection, out var error) is BrivaLin.Service.IServiceSettings svcSettings ? new ServiceSettings(svcSettings) : null;
                if (_svcSettings != null)
                {
                    
                    WriteLog("Read Service Settings settings successful.", "", EventLogEntryType.Information);
                    WriteLog("Reading Bridge Settings...", "", EventLogEntryType.Information, true);
                    // Unlike the service settings, missing bridge settings are only logged, and
                    // the start continues.
                    _brgSettings = StorageManager.GetBridgeSettings(DbConnection, out error);
                    if (_brgSettings != null)
                    {
                        WriteLog("Bridge Settings Loaded.", "", EventLogEntryType.Information, true);
                    }
                    else
                    {
                        WriteLog("Bridge Settings not Loaded: " + error, "local_failure", EventLogEntryType.Error);
                    }

                    // The thread is created here but started only after the host exists and every
                    // endpoint has the known-types behaviour. The thread's first act is opening
                    // that host, and behaviours take effect only if added before Open.
                    _communicationThread = new Thread(CommunicationWorkerThread)
                    {
                        Name = "CommunicationWorkerThread",
                        IsBackground = true
                    };

                    WriteLog("Starting communication thread...", "", EventLogEntryType.Information, true);
                    _communicationsHost = new ServiceHost(typeof(KeeperService));
                    _communicationsHost.Opened += CommunicationsHost_Opened;
                    _communicationsHost.Closed += CommunicationsHost_Closed;
                    _communicationsHost.Faulted += CommunicationsHost_Faulted;
                    foreach (var endpoint in _communicationsHost.Description.Endpoints)
                    {
                        KnownTypesSerializerBehavior.Apply(endpoint.Contract);
                    }
                    _communicationThread.Start();

                    // OnStart waits two seconds after starting the thread before arming the
                    // timers.
                    Thread.Sleep(2000);

                    _pollingTimer.Elapsed += PollingTimerTick;
                    _pollingTimer.AutoReset = false;
                    // PollingInterval is in minutes: 15 gives 60 × 1000 × 15 = 900000 ms. With
                    // AutoReset false the timer fires once, and RestartPollingTimer rearms it when
                    // a cycle ends, so the next cycle starts a full interval after the last one
                    // finished.
                    _pollingTimer.Interval = 60 * 1000 * _svcSettings.PollingInterval;
                    _pollingTimer.Start();

                    _upgradeCheckTimer.Elapsed += UpgradeCheckTimerTick;
                    _upgradeCheckTimer.AutoReset = true;
                    // The first upgrade tick comes after 100 ms. Each tick then sets the interval
                    // to one minute, and AutoReset keeps the timer firing.
                    _upgradeCheckTimer.Interval = 100;
                    _upgradeCheckTimer.Start();
                    
                    // Runs without being awaited, so OnStart returns. KEEPEROFFLINE is set before
                    // connecting and cleared only after the statistics reload, so a null endpoint
                    // or a failure leaves it set. SendStatus runs in every case, and the using
                    // disposes the endpoint after the reload.
                    Task.Run(async () =>
                    {
                        try
                        {
                            AuthorizeADPrinciple();
                            KEEPEROFFLINE = true;
                            using var endpoint = await GetBridgeEndpoint();
                            if (endpoint != null)
                            {
                                await ReloadKeeperStatistics(endpoint);
                                KEEPEROFFLINE = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog("Keeper connection at start failed: " + ex.Message, "local_failure", EventLogEntryType.Error);
                        }
                        finally
                        {
                            SendStatus();
                        }
                        
                    });
                }
                else
                {
                    WriteLog("Cannot read settings. Error: " + error, "local_failure", EventLogEntryType.Error);
                    WriteLog("Shutting down service, correct settings and restart service.", "", EventLogEntryType.Information);
                    // Runs on a task so that OnStart can return while HaltService waits for the
                    // Stopped state.
                    Task.Run(HaltService);
                }
            }
            else
            {
                WriteLog($"Database not ready.  DB Status: {dbStatus}", "local_failure", EventLogEntryType.Error);
                WriteLog("Shutting down service, correct errors and restart service.", "", EventLogEntryType.Information);
                Task.Run(HaltService);
            }
        }

        /// <summary>
        /// A check starts on the first tick past _nextUpdateCheck and moves the mark 24 hours
        /// ahead. Because ticks come each minute, a mark passed between two ticks is acted on at
        /// the next tick, at most a minute late, and at most one check starts per 24 hours.
        /// </summary>
        private void UpgradeCheckTimerTick(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (DateTime.Now > _nextUpdateCheck)
                {
                    _upgradeThread = new Thread(UpgradeWorkerThread)
                    {
                        Name = "UpgradeWorkerThread",
                        IsBackground = true
                    };
                    _upgradeThread.Start();

                    _nextUpdateCheck = DateTime.Now + TimeSpan.FromHours(24);
                }

                _upgradeCheckTimer.Interval = 60*1000;
            }
            catch (Exception ex)
            {
                WriteLog("Error running upgrade thread: " + ex.Message, "local_failure", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Closes an open database and pauses a second, then asks the service controller to stop
        /// this service and blocks until it reports Stopped.
        /// </summary>
        void HaltService()
        {
            if (DbConnection != null && DbConnection.State != ConnectionState.Closed)
            {
                WriteLog("Halting Service, DB Not closed.  Closing...: ", "local_failure", EventLogEntryType.Information);
                DbConnection.Close();
                Thread.Sleep(1000);
            }

            ServiceController sc = new ServiceController(ServiceName);
            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped);
        }

        private void CommunicationWorkerThread(object state)
        {
            // KeeperService.App is set before the host opens, so client calls, which can arrive as
            // soon as Open succeeds, find it set.
            KeeperService.App = this;
            StartCommunicationListeners();
        }

        void StartCommunicationListeners()
        {
            try
            {
                WriteLog("Starting communications...", string.Empty, EventLogEntryType.Information);
                // An Open failure is only logged; nothing here retries it.
                _communicationsHost.Open();
            }
            catch (Exception ex)
            {
                WriteLog("Failed to start communications: " + ex.Message, "local_failure", EventLogEntryType.Error);
            }

        }

        void StopCommunicationListeners()
        {
            // _stopping is set before the host closes, so CommunicationsHost_Closed takes the
            // close as intended and does not rebuild the host. Clients get a ten-second shutdown
            // notice first.
            _stopping = true;
            KeeperService.SendShutdown(10, "Service Shutting down");
            if (_communicationsHost != null)
            {
                // Only an opened host is closed; a faulted one was already aborted in
                // CommunicationsHost_Faulted.
                if (_communicationsHost.State == CommunicationState.Opened)
                {
                    _communicationsHost.Close();
                }
            }
        }

        void CommunicationsHost_Faulted(object sender, EventArgs e)
        {
            WriteLog("Communication error, Communication Host Faulted!", "local_failure", EventLogEntryType.Error);
            WriteLog("Closing faulted port...", "local_failure", EventLogEntryType.Error);
            // Abort moves the faulted host to Closed and raises Closed, so recovery continues in
            // CommunicationsHost_Closed.
            if (_communicationsHost.State == CommunicationState.Faulted)
            {
                _communicationsHost.Abort();
            }
        }

        void CommunicationsHost_Closed(object sender, EventArgs e)
        {
            WriteLog("Communication closed.", string.Empty, EventLogEntryType.Information, true);
            if (!_stopping)
            {
                // _comRetry counts rebuilds since the last successful open, which resets it to
                // zero. With MaxRetries at 3, a fourth unexpected close with no open in between
                // gives up. Each attempt first sleeps 30 seconds on the thread that raised Closed.
                if (_comRetry < MaxRetries)
                {
                    _comRetry++;
                    WriteLog("Service is not stopping, unexpected communication close!", "local_failure", EventLogEntryType.Error);
                    Thread.Sleep(30 * 1000);
                    WriteLog($"Attempting to recover communication, Retry({_comRetry} of {MaxRetries})", string.Empty, EventLogEntryType.Information);
                    // A closed host cannot be opened again: a new one takes its place.
                    var host = new ServiceHost(typeof(KeeperService));
                    host.Opened += CommunicationsHost_Opened;
                    host.Closed += CommunicationsHost_Closed;
                    host.Faulted += CommunicationsHost_Faulted;
                    foreach (var endpoint in host.Description.Endpoints) KnownTypesSerializerBehavior.Apply(endpoint.Contract);
                    _communicationsHost = host;
                    // Opens the new host synchronously on the thread that raised Closed.
                    StartCommunicationListeners();
                }
                else
                {
                    WriteLog("Retries exceeded recovering communication, the service must be restarted to reestablish client communication.", "local_failure", EventLogEntryType.Error);
                }
            }
        }

        void CommunicationsHost_Opened(object sender, EventArgs e)
        {
            bool sublogging = true;
            // An open after a recovery clears the retry count, so a later unexpected close gets
            // the full number of retries again. That open's message is written with false as the
            // last WriteLog argument instead of true.
            if (_comRetry > 0)
            {
                sublogging = false;
                _comRetry = 0;
            }
            WriteLog("Communication opened and ready for client communication.", string.Empty, EventLogEntryType.Information, sublogging);
        }

        void RestartPollingTimer()
        {
            // PollingInterval is read again here, so a change in the settings takes effect from
            // the next cycle.
            _pollingTimer.Interval = 60 * 1000 * _svcSettings.PollingInterval;
            _pollingTimer.Start();
        }

        void PollingTimerTick(object sender, ElapsedEventArgs e)
        {
            // When _polling is still set, the tick only logs. This tick does not rearm the
            // one-shot timer; that is left to JalbeVex_ThreadDone.
            if (!_polling)
            {
                StartPolling(false);
            }
            else
            {
                WriteLog("Polling cycle already in progress. Skipping timed event.", string.Empty, EventLogEntryType.Information, true);
            }
        }

        internal void SendPollingStatus(int percent, string message)
        {
            try
            {
                _pollingMessage = message;
                // Sleeping marks the end of a cycle: the percent goes to 0 and _pollingStarted to
                // false, so RequestPollingStatus stays silent until the next cycle.
                // JalbeVex_ThreadDone's (100, Sleeping) is therefore broadcast as 0. Any other
                // message stores its percent and marks a cycle as running.
                if (message == "Sleeping")
                {
                    _pollingPercent = 0;
                    _pollingStarted = false;
                }
                else
                {
                    _pollingStarted = true;
                    _pollingPercent = percent;

                }

                KeeperService.SendRefresh(RefreshType.PollingStatus, _pollingPercent, message);
                WriteLog(message, "", EventLogEntryType.Information, true);
            }
            catch (Exception e)
            {
                WriteLog("Error sending polling status: " + e.Message, "local_failure", EventLogEntryType.Error);
            }
        }

        public void RequestPollingStatus()
        {
            // Replays the last stored status to clients only while a cycle is running.
            if (_pollingStarted)
            {
                KeeperService.SendRefresh(RefreshType.PollingStatus, _pollingPercent, _pollingMessage);
            }
        }

        void StartPolling(bool zeroOverride)
        {
            // Clients see Start at 0 percent before the thread exists; a thread that fails to
            // start is only logged.
            SendPollingStatus(0, "Start");

            try
            {
                StartPollingThread(zeroOverride);
            }
            catch (Exception ex)
            {
                WriteLog("EnterpriseTree thread failed to start: " + ex.Message, "local_failure", EventLogEntryType.Error);
            }
        }

        private void StartPollingThread(bool zeroOverride)
        {
            _pollingThread = new Thread(ServicePollingThread)
            {
                Name = "ServicePollingThread",
                IsBackground = true
            };
            WriteLog("Starting polling thread...", string.Empty, EventLogEntryType.Information, true);
            // zeroOverride reaches ServicePollingThread as the thread's start argument.
            _pollingThread.Start(zeroOverride);
        }

        protected override void OnStop()
        {
            // Teardown order: the database is closed and disposed, then the polling thread gets
            // three seconds to finish and is aborted if still running, then the host is closed
            // after a shutdown notice.
            WriteLog("Stopping Keeper Enterprise Bridge Service...", string.Empty, EventLogEntryType.Information);

            if (DbConnection != null)
            {
                if (DbConnection.State != ConnectionState.Closed)
                {
                    DbConnection.Close();
                }
                DbConnection.Dispose();
            }

            if (_pollingThread != null)
            {
                if (_pollingThread.IsAlive)
                {
                    if (!_pollingThread.Join(3000))
                    {
                        _pollingThread.Abort();
                    }
                }
            }

            StopCommunicationListeners();

            base.OnStop();
        }
        #region Functions

        /// <summary>
        /// Runs when a polling cycle ends. It clears _polling, rearms the one-shot timer so the
        /// next cycle begins one interval from now, and reports Sleeping.
        /// </summary>
        private void JalbeVex_ThreadDone(object sender, EventArgs e)
        {
            _polling = false;
            RestartPollingTimer();
            WriteLog("Sleeping...", string.Empty, EventLogEntryType.Information);
            SendPollingStatus(100, "Sleeping");
        }

        /// <summary>
        /// The three notification helpers differ only in Type. Each stamps local time and
        /// broadcasts through KeeperService.SendRefresh with an empty message.
        /// </summary>
        private static void SendGeneralNotification(string title, string description)
        {
            var notification = new Notification
            {
                Type = NotificationTypes.General,
                Title = title,
                Description = description,
                DateTimeStamp = DateTime.Now
            };
            KeeperService.SendRefresh(RefreshType.Notification, notification, string.Empty);
        }

        private static void SendUpgradeNotification(string title, string description)
        {
            var notification = new Notification()
            {
                Type = NotificationTypes.Upgrade,
                Title = title,
                Description = description,
                DateTimeStamp = DateTime.Now
            };
            KeeperService.SendRefresh(RefreshType.Notification, notification, String.Empty);
        }

        private static void SendLicenseNotification(string title, string description)
        {
            var notification = new Notification
            {
                Type = NotificationTypes.License,
                Title = title,
                Description = description,
                DateTimeStamp = DateTime.Now
            };
            KeeperService.SendRefresh(RefreshType.Notification, notification, string.Empty);
        }

        private void UpgradeWorkerThread()
        {
            // A successful check is logged by its Code, with Data holding the version string; an
            // unrecognised code is logged as an invalid version format. Every outcome, failures
            // included, is an Information entry.
            var result = KPLib.UpgradeCheck();
            if (result.Success)
            {
                var value = result.Data as string;
                switch (result.Code)
                {
                    case "upgrade_available":
                        WriteLog("A new version (" + value + ") of NorraRa is available for download.", result.Code, EventLogEntryType.Information, true);
                        break;
                    case "latest_version_installed":
                        WriteLog("Version is already (" + value + ").  Upgrade not required.", result.Code, EventLogEntryType.Information, true);
                        break;
                    default:
                        WriteLog("Upgrade version format invalid (" + result.Code + "): " + value, result.Code, EventLogEntryType.Information, true);
                        break;
                }
            }
            else
            {
                WriteLog("Unknown error occured during upgrade check." + result.Message, result.Code, EventLogEntryType.Information, true);
            }
        }

        private bool AuthorizeADPrinciple()
        {
            // With host, user or password empty, no bind is tried: the directory counts as offline
            // and not logged in.
            if (new[] { _svcSettings.LDAPHost, _svcSettings.LDAPUser, _svcSettings.LDAPPass }.Any(string.IsNullOrEmpty))
            {
               
                ADOFFLINE = true;
                ADLOGGEDIN = false;
                return false;

            }

            try
            {
                KPLib.LdapBindPrinciple(_svcSettings);
                ADOFFLINE = false;
                ADLOGGEDIN = true;
                return true;
            }
            catch(COMException ex)
            {
                // This one HResult is taken as refused credentials: logged-in is cleared, but
                // offline is not set, unlike the cases below. Every other COMException, and every
                // other exception caught below, marks the directory offline.
                if (ex.HResult == -2147023570)
                {
                    WriteLog("Directory Service authentication failed. Error: " + ex.Message, "local_failure", EventLogEntryType.Error);
                    ADLOGGEDIN = false;
                    ADOFFLINE = false;
                    return false;
                }

                WriteLog("Directory Service offline. Error: " + ex.Message, "local_failure", EventLogEntryType.Error);
                ADLOGGEDIN = false;
                ADOFFLINE = true;
                return false;
            }
            catch (InvalidOperationException ex)
            {
                WriteLog("Directory Service offline. Error: " + ex.Message, "local_failure", EventLogEntryType.Error);
                ADOFFLINE = true;
                ADLOGGEDIN = false;
                return false;
            }
            catch (NotSupportedException ex)
            {
                WriteLog("Directory Service offline. Error: " + ex.Message, "local_failure", EventLogEntryType.Error);
                ADOFFLINE = true;
                ADLOGGEDIN = false;
                return false;
            }
            catch (Exception ex)
            {
                WriteLog("Directory Service offline. Error: " + ex.Message, "local_failure", EventLogEntryType.Error);
                ADOFFLINE = true;
                ADLOGGEDIN = false;
                return false;
            }
        }
        private void ReportExecuteProgress(int current, int total)
        {
            // Writes a verbose progress line such as Request execution progress: 3 of 10.
            WriteLog($"Request execution progress: {current} of {total}.", "", EventLogEntryType.Information, true);
        }

        #endregion
    }

}
