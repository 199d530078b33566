/*
 * Runs the built service as a real process and drives it over its netTcp endpoint from the tests
 * in the "service" collection. `ServiceFixture` starts the LDAP stub, prepares the data folder and
 * launches the service under mono-service, then waits until the port accepts connections.
 * `Session` opens a raw duplex channel: it opens a session, wraps a random AES session key with
 * the service's RSA key, then logs in with the password encrypted under that key.
 * `ServiceFixture.Console` does the same through the console's own `ServiceEndpoint` client.
 * `Callback` records the service's callbacks so tests can wait on them. The tests cover database
 * creation, heartbeats, login gating, settings and credential storage, status, and restart with
 * reconnection.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using BrivaLin;
using GarleRio.Service;
using KeeperSecurity.Utils;
using ZenviFen.DataAccess;
using Xunit;

namespace Tests
{
    /// <summary>Starts the built service under mono-service, as the README does, on a reset data folder.</summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The port in this address must match the port that `Start` probes.
        /// </summary>
        public const string Address = "net.tcp://127.0.0.1:8901/ZenviFen";
        /// <summary>
        /// The same folder the service uses, so files written here before startup are what the
        /// service finds.
        /// </summary>
        public static readonly string DataFolder = BrivaLin.Settings.BridgeDataFolder;
        /// <summary>
        /// mono-service keeps the service's process id in this file. `Start` reads it to kill an
        /// instance left over from an earlier run.
        /// </summary>
        public readonly string LockFile = Path.Combine(Path.GetTempPath(), "jalbevex-test.lock");
        /// <summary>
        /// Given to the service through MONO_EVENTLOG_TYPE, so its event log entries go to local
        /// files under this folder.
        /// </summary>
        public readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "jalbevex-test-log");
        private Process _process;

        /// <summary>
        /// Order matters: the LDAP stub is started first because the directory tests query it. A
        /// non-database file and an empty reset marker are written before startup, so the startup
        /// test can see that the service removed the marker and replaced the file with a real
        /// SQLite database.
        /// </summary>
        public ServiceFixture()
        {
            Run("stubs/ldap/start.sh");
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(Path.Combine(DataFolder, "ks_enterprise.sqlite"), "stale");
            File.WriteAllText(Path.Combine(DataFolder, BrivaLin.Settings.ResetSettingsFileName), "");
            Start();
        }

        public void Start()
        {
            // The executable path is relative to the test output folder, four levels up, and needs
            // the Release net48 build to exist.
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../003_ZenviFen/bin/Release/net48/JalbeVex.exe"));
            // `--no-daemon` keeps the service in the started process, so `Stop` can signal
            // `_process.Id` directly.
            var psi = new ProcessStartInfo("mono-service", $"--no-daemon -l:{LockFile} -d:{Path.GetDirectoryName(exe)} {exe}") { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogFolder;
            // A lock file left from an earlier run means an instance may still hold the port. It
            // is killed with SIGKILL and given two seconds before the lock is removed.
            if (File.Exists(LockFile))
            {
                Process.Start("kill", "-9 " + File.ReadAllText(LockFile).Trim()).WaitForExit();
                Thread.Sleep(2000);
                File.Delete(LockFile);
            }
            _process = Process.Start(psi);
            // Tries to connect every 300 ms for up to 40 seconds. The first accepted connection is
            // closed at once and ends the wait; if none is accepted in time, an exception is
            // thrown.
            var until = DateTime.Now.AddSeconds(40);
            while (DateTime.Now < until)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 8901)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(300);
                }
            }
            throw new Exception("The service did not open its endpoint");
        }

        public void Stop()
        {
            // Does nothing when the service was never started or has already exited, so a second
            // call has no effect.
            if (_process == null || _process.HasExited) return;
            // A plain `kill` sends SIGTERM rather than SIGKILL, which gives the service time to
            // send its shutdown notice. The restart test waits for that notice. The wait here is
            // capped at 20 seconds.
            Process.Start("kill", _process.Id.ToString()).WaitForExit();
            _process.WaitForExit(20000);
        }

        public static void Run(string script)
        {
            // The repository root is four levels above the test output folder, as in `Start`. The
            // script's exit code is not checked.
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            using (var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, script)) { UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>
        /// The directory administrator account that both `Console` and `Session` log in with.
        /// </summary>
        public const string Dave = "uid=dave,ou=Corp,dc=example,dc=com";

        /// <summary>The console's own client, connected, keyed and logged in as its login screen does.</summary>
        public static ServiceEndpoint Console(bool login = true)
        {
            var endpoint = new ServiceEndpoint();
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                endpoint.WaitForServiceConnection(cancel.Token).Wait();
            endpoint.ExchangeSessionKey().Wait();
            if (login) Assert.True(endpoint.Login(Dave, "dave-pass", "127.0.0.1", "", false, false, 0).Result);
            return endpoint;
        }

        public static void Close(ServiceEndpoint endpoint)
        {
            endpoint.Reset();
            // Mono's netTcp listener can miss a connection made while it is still dropping the last one.
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Shuts down in reverse order: the service first, then the LDAP stub it binds to.
        /// </summary>
        public void Dispose()
        {
            Stop();
            Run("stubs/ldap/stop.sh");
        }
    }

    /// <summary>
    /// Records service callbacks in thread-safe events and queues, because WCF delivers them on its
    /// own threads while the test thread waits.
    /// </summary>
    public class Callback : IKeeperServiceCallback
    {
        public readonly ManualResetEventSlim HeartBeatSeen = new ManualResetEventSlim();
        public readonly ManualResetEventSlim PollingDone = new ManualResetEventSlim();
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Progress = new System.Collections.Concurrent.ConcurrentQueue<string>();
        public void HeartBeat() => HeartBeatSeen.Set();
        public void LogMessage(SeverityLevel severity, string message) { }
        public void Shutdown(int seconds, string reason) { }
        public readonly System.Collections.Concurrent.ConcurrentQueue<Notification> Notifications = new System.Collections.Concurrent.ConcurrentQueue<Notification>();
        public void Refresh(RefreshType mode, object dataObject, string message)
        {
            // Notifications are queued whatever the refresh mode; only POLLING refreshes go on to
            // the progress queue.
            if (dataObject is Notification notification) Notifications.Enqueue(notification);
            if (mode != RefreshType.POLLING) return;
            Progress.Enqueue(dataObject + " " + message);
            // A "Sleeping" message marks the end of a polling pass.
            if (message == "Sleeping") PollingDone.Set();
        }
        public readonly ManualResetEventSlim StatusSent = new ManualResetEventSlim();
        /// <summary>
        /// Set for any error type, so it only signals that some status notice arrived.
        /// </summary>
        public void ServiceError(ServiceErrorType type) => StatusSent.Set();
    }

    /// <summary>A console session: connected, with a session key exchanged as the console does.</summary>
    public class Session : IDisposable
    {
        public readonly Callback Callback = new Callback();
        public readonly IKeeperService Service;
        /// <summary>
        /// A fresh random key for each session. `Encrypt`, `Decrypt` and the login below all use
        /// it.
        /// </summary>
        public readonly byte[] SessionKey = CryptoUtils.GenerateEncryptionKey();
        private readonly DuplexChannelFactory<IKeeperService> _factory;

        public Session()
        {
            // The field initializer has already created `Callback` by this point, so the
            // `InstanceContext` can route callbacks to it. The known-types behavior is applied
            // before `CreateChannel` so that the channel is built with it.
            _factory = new DuplexChannelFactory<IKeeperService>(new InstanceContext(Callback), new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(20) }, ServiceFixture.Address);
            KnownTypesSerializerBehavior.Apply(_factory.Endpoint.Contract);
            Service = _factory.CreateChannel();
            // The order is required: open the session, fetch the public key as a base64url CSP
            // blob, send the session key RSA-encrypted with OAEP padding (the `true` argument),
            // and only then log in with the encrypted password.
            Service.OpenSession();
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportCspBlob(CryptoUtils.Base64UrlDecode(Service.GetPublicKey()));
                Service.SetSessionKey(rsa.Encrypt(SessionKey, true).Base64UrlEncode());
            }
            Assert.True(Service.Login(ServiceFixture.Dave, Encrypt("dave-pass"), "127.0.0.1", "", false, false, 0));
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes under the session key and base64url-encodes the result;
        /// `Decrypt` undoes both steps.
        /// </summary>
        public string Encrypt(string text) => CryptoUtils.EncryptAesV2(Encoding.UTF8.GetBytes(text), SessionKey).Base64UrlEncode();
        public string Decrypt(string text) => Encoding.UTF8.GetString(CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(text), SessionKey));

        public void Dispose()
        {
            // `Abort` drops the channel at once instead of closing it gracefully.
            _factory.Abort();
            // Mono's netTcp listener can miss a connection made while it is still dropping the last one.
            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// Ties the one `ServiceFixture` instance to every class marked with the "service" collection.
    /// xUnit does not run tests of the same collection in parallel, so they share the single
    /// service process in turn.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    [Collection("service")]
    public class ServiceTests
    {
        private readonly ServiceFixture _fixture;
        public ServiceTests(ServiceFixture fixture) { _fixture = fixture; }

        [Fact]
        public void StartResetsTheDataFolderAndCreatesTheDatabase()
        {
            Assert.False(File.Exists(Path.Combine(ServiceFixture.DataFolder, BrivaLin.Settings.ResetSettingsFileName)));
            var db = File.ReadAllBytes(Path.Combine(ServiceFixture.DataFolder, "ks_enterprise.sqlite"));
            // A SQLite database file begins with a 15-byte ASCII header. The table name is then
            // searched for anywhere in the file's bytes.
            Assert.StartsWith("SQLite format 3", Encoding.ASCII.GetString(db, 0, 15));
            Assert.Contains("service_settings", Encoding.ASCII.GetString(db));
        }

        [Fact]
        public void SessionGetsHeartBeats()
        {
            using (var session = new Session())
            {
                Assert.True(session.Callback.HeartBeatSeen.Wait(TimeSpan.FromSeconds(15)));
            }
        }

        [Fact]
        public void ConsoleConnectsAndLogsInWithTheLdapPasswordProtected()
        {
            var console = ServiceFixture.Console(false);
            try
            {
                Assert.Equal(ServiceFixture.Address, console.LoadConfigEndpointAddress());
                Assert.True(console.IsConnected);
                const string dave = ServiceFixture.Dave;
                var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
                // Subscribed before the failed login, so the failure message is captured.
                console.LogMessageEvent += (severity, message) => log.Enqueue(message);
                // A session is refused the settings until its directory administrator logs in.
                Assert.ThrowsAny<FaultException>(() => console.GetConfigKey());
                Assert.False(console.Login(dave, "wrong", "127.0.0.1", "", false, false, 0).Result);
                Assert.ThrowsAny<FaultException>(() => console.GetConfigKey());
                Assert.True(SpinWait.SpinUntil(() => log.Any(x => x.StartsWith("Login failed for " + dave)), TimeSpan.FromSeconds(10)));
                Assert.True(console.Login(dave, "dave-pass", "127.0.0.1", "", false, false, 0).Result);
                Assert.Equal(32, console.GetConfigKey().Length);
            }
            finally
            {
                ServiceFixture.Close(console);
            }
        }

        [Fact]
        public void ConsoleSavesSettingsWithTheLdapPasswordProtected()
        {
            var console = ServiceFixture.Console();
            try
            {
                var status = new ManualResetEventSlim();
                console.ServiceErrorEvent += _ => status.Set();
                var settings = console.GetServiceSettings();
                settings.LDAPHost = "127.0.0.1";
                settings.LDAPPort = "389";
                settings.LDAPUser = "cn=admin,dc=example,dc=com";
                settings.LDAPPass = "Pa55-at-rest";
                settings.PollingInterval = 30;
                console.SetServiceSettings(settings);
                // Waits up to 30 seconds for a status notice after saving, before reading the
                // settings back.
                Assert.True(status.Wait(TimeSpan.FromSeconds(30)));

                var back = console.GetServiceSettings();
                Assert.Equal("127.0.0.1", back.LDAPHost);
                Assert.Equal("389", back.LDAPPort);
                Assert.Equal(30, back.PollingInterval);
                Assert.Equal("Pa55-at-rest", back.LDAPPass);
                var db = File.ReadAllBytes(Path.Combine(ServiceFixture.DataFolder, "ks_enterprise.sqlite"));
                // The console reads the password back as plain text, yet the database bytes, read
                // as UTF-8, do not contain it.
                Assert.DoesNotContain("Pa55-at-rest", Encoding.UTF8.GetString(db));
            }
            finally
            {
                ServiceFixture.Close(console);
            }
        }

        [Fact]
        public void ConsoleHandsTheBridgeSeatAndCredentialsToTheService()
        {
            var console = ServiceFixture.Console();
            try
            {
                console.SetBridgeSettings(new BridgeSettings
                {
                    TreeKey = CryptoUtils.GenerateEncryptionKey(),
                    TransmissionKey = CryptoUtils.GenerateEncryptionKey(),
                    Bridge = new BridgeSeat { BridgeId = 5, NodeId = 6, EnterpriseName = "Example", NodeName = "Bridge", AdminAccountName = "admin@example.com", KeeperHost = "keepersecurity.com" },
                });
                console.SetAdminCredential(new KeeperAdminLoginInfo { UserName = "admin@example.com", KeeperServer = "keepersecurity.com", DeviceToken = "token", DevicePrivateKey = new byte[] { 1, 2 } });
                console.SetProxyCredentials("http://127.0.0.1:3128", "proxy", "proxy-pass");
                // Opens the service's database file directly, so the stored values are checked
                // independently of the service's own read path.
                using (var db = new SQLiteConnection("Data Source=" + Path.Combine(ServiceFixture.DataFolder, "ks_enterprise.sqlite") + ";Version=3;Enlist=False;"))
                {
                    var info = StorageManager.GetAdminLoginInfo(db, out _);
                    Assert.Equal("admin@example.com", info.UserName);
                    Assert.Equal("token", info.DeviceToken);
                    Assert.Equal(new byte[] { 1, 2 }, info.DevicePrivateKey);
                    Assert.True(StorageManager.GetProxyCredentials(db, out var url, out var user, out var password, out _));
                    Assert.Equal(new[] { "http://127.0.0.1:3128", "proxy", "proxy-pass" }, new[] { url, user, password });
                    console.DeleteProxyCredentials();
                    // After deletion the stored proxy URL reads back null or empty.
                    StorageManager.GetProxyCredentials(db, out url, out _, out _, out _);
                    Assert.True(string.IsNullOrEmpty(url));
                }

                var seat = console.GetBridgeSeat();
                // The ids are written as long literals because `Assert.Equal` on object arrays
                // compares the boxed values, and an int 5 does not equal a long 5.
                Assert.Equal(new object[] { 5L, 6L, "Example", "Bridge", "keepersecurity.com" }, new object[] { seat.BridgeId, seat.NodeId, seat.EnterpriseName, seat.NodeName, seat.KeeperHost });
                Assert.Equal(0, console.GetKeeperEntUserCount());
            }
            finally
            {
                ServiceFixture.Close(console);
            }
        }

        [Fact]
        public void StatusAndUserCountAnswer()
        {
            using (var session = new Session())
            {
                var status = session.Service.GetStatus();
                // The status is a flags value; `HasFlag` tests only the one bit, so other flags
                // may be set as well.
                Assert.True(status.HasFlag(ServiceErrorType.KEEPEROFFLINE));
                Assert.Equal(0, session.Service.GetKeeperUserCount());
            }
        }

        [Fact]
        public void StopSendsTheShutdownNoticeAndTheConsoleReconnects()
        {
            var console = ServiceFixture.Console();
            var shutdown = new ManualResetEventSlim();
            console.ShutdownEvent += (seconds, reason) => shutdown.Set();
            // SIGTERM from `Stop` must reach the connected console as a shutdown callback within
            // 15 seconds.
            _fixture.Stop();
            Assert.True(shutdown.Wait(TimeSpan.FromSeconds(15)));
            console.Reset();
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                Assert.ThrowsAny<TaskCanceledException>(() => console.WaitForServiceConnection(cancel.Token).GetAwaiter().GetResult());
            Assert.False(console.IsConnected);

            // The restarted process has new session state, so the console must exchange a key and
            // log in again before `GetConfigKey` works. The test leaves the service running for
            // later tests.
            _fixture.Start();
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                console.WaitForServiceConnection(cancel.Token).Wait();
            console.ExchangeSessionKey().Wait();
            Assert.True(console.Login(ServiceFixture.Dave, "dave-pass", "127.0.0.1", "", false, false, 0).Result);
            Assert.Equal(32, console.GetConfigKey().Length);
            ServiceFixture.Close(console);
        }
    }
}
