/*
 * Integration tests that drive the bridge service end to end, against a cloud whose state is kept
 * in cloud-state.json under ServiceFixture.DataFolder and against an LDAP directory. Register
 * signs in as the administrator through the Keeper SDK, registers the first available bridge and
 * passes the admin login and bridge settings to the service through a console client.
 * ConfigureDirectory then points the service at the directory, and RunCycle starts a sync and
 * waits for it; tests call them in that order, then read the outcome back with Snapshot, which
 * signs in separately and loads the enterprise. The helpers coordinate through events on
 * session.Callback: each resets StatusSent or PollingDone before triggering the service and waits
 * on it afterwards, so a signal left from an earlier step is not taken for the new one.
 * AcceptInvitation edits the state file directly to turn an invited user into an active one.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using BrivaLin;
using BrivaLin.Api;
using KeeperSecurity.Authentication;
using KeeperSecurity.Authentication.Sync;
using KeeperSecurity.Configuration;
using KeeperSecurity.Enterprise;
using KeeperSecurity.Utils;
using BrivaLin.Data;
using ZenviFen.KeeperApi;
using Xunit;

namespace Tests
{
    /// <summary>Registration as the console does it, then the service resumes the session on its own.</summary>
    [Collection("service")]
    public class CloudTests
    {
        public const string Admin = "admin@example.com";

        /// <summary>
        /// Returns a signed-in AuthSync that the caller must dispose; every caller here wraps it in
        /// using. The cast assumes the step after Login is a password prompt, so any other step
        /// throws InvalidCastException, and Wait() surfaces a failed login as an AggregateException
        /// rather than as an assert failure.
        /// </summary>
        public static AuthSync SignIn(IConfigurationStorage storage, string username = Admin, string password = "Admin-Pa55")
        {
            var auth = new AuthSync(storage, new KeeperEndpoint(storage, ApiSites.Instance.DefaultHost)) { ResumeSession = true };
            auth.Login(username).Wait();
            ((PasswordStep)auth.Step).VerifyPassword(password).Wait();
            return auth;
        }

        /// Registers a bridge seat and hands credentials and bridge settings to the service, as the console does.
        public static void Register(Session session, int managedCompanyId = 0)
        {
            // Deleting the saved cloud state first means the registration and the asserts after it
            // start from a fresh state rather than one changed by an earlier test; File.Delete
            // does not complain when the file is already gone.
            File.Delete(Path.Combine(ServiceFixture.DataFolder, "cloud-state.json"));
            var storage = new InMemoryConfigurationStorage();
            // The in-memory storage collects what the SDK saves during sign-in; once the bridge is
            // registered, that content is turned into the admin login info handed to the service.
            using (var msp = SignIn(storage))
            {
                AuthCommon auth = msp;
                // For a managed company the MSP session loads its enterprise with
                // ManagedCompanyData, logs in to the company and replaces auth, so every call
                // below, from listing bridges to the session parameters, runs as that company;
                // zero or a negative id keeps the MSP's own session.
                if (managedCompanyId > 0)
                {
                    var loader = new KeeperSecurity.Enterprise.EnterpriseLoader(msp, new KeeperSecurity.Enterprise.ManagedCompanyData());
                    loader.Load().Wait();
                    var mc = new KeeperSecurity.Enterprise.ManagedCompanyAuth();
                    mc.LoginToManagedCompany(loader, managedCompanyId).Wait();
                    auth = mc;
                }
                // Takes the first bridge offered; an empty list throws here instead of failing an
                // assert.
                var bridges = auth.GetAvailableBridges(null).Result;
                Assert.True(bridges.IsSuccess, bridges.message);
                // The transmission key is a fresh random 32-byte key from GenerateEncryptionKey.
                var settings = new BridgeSettings { Bridge = bridges.Bridges[0], TreeKey = bridges.TreeKey, TransmissionKey = CryptoUtils.GenerateEncryptionKey() };
                var registered = auth.RegisterBridge(settings, CryptoUtils.Base64UrlDecode(bridges.PublicKey), bridges.KeyId, null).Result;
                Assert.True(registered.IsSuccess, registered.message);
                // Once registered, the bridge must drop out of the available list; this queries
                // again instead of reusing the earlier answer.
                Assert.False(auth.GetAvailableBridges(null).Result.Bridges.Any(x => x.BridgeId == settings.Bridge.BridgeId));

                var me = auth.LoadAccountSummary().Result;
                // Finds this session's device by matching its encrypted token against
                // auth.DeviceToken; Single throws if none or several match. A device without a
                // data key gets one registered, and the re-read on the next line checks that the
                // cloud now reports it present.
                var device = me.Devices.Single(x => x.EncryptedDeviceToken.SequenceEqual(auth.DeviceToken));
                if (!device.EncryptedDataKeyPresent) auth.RegisterDataKeyForDevice(device).Wait();
                Assert.True(auth.LoadAccountSummary().Result.Devices.Single(x => x.EncryptedDeviceToken.SequenceEqual(auth.DeviceToken)).EncryptedDataKeyPresent);
                auth.SetSessionParameter("persistent_login", "1").Wait();
                auth.SetSessionInactivityTimeout(2880).Wait();

                // The console's own client hands them over; the service then signs in on its own and
                // sends its status to every session.
                var info = storage.ToAdminLoginInfo();
                // Zero means the MSP's own enterprise, matching the default of managedCompanyId;
                // the bridge fields below are filled from the registration answer and the live
                // session.
                info.McEnterpriseId = managedCompanyId;
                settings.Bridge.EnterpriseName = bridges.EnterpriseName;
                settings.Bridge.AdminAccountName = auth.Username;
                settings.Bridge.KeeperHost = auth.Endpoint.Server;
                var console = ServiceFixture.Console();
                // Reset before the console calls, so WaitForQuiet waits for the status caused by
                // this hand-over and not one left set earlier. The console is closed before the
                // wait; the service then signs in on its own.
                session.Callback.StatusSent.Reset();
                console.SetAdminCredential(info);
                console.SetBridgeSettings(settings);
                ServiceFixture.Close(console);
                WaitForQuiet(session);
            }
        }

        /// Waits for the status the service sends when its sign-in after a change is done, and for
        /// any earlier one still under way: two sign-ins at once would spend the same clone code.
        public static void WaitForQuiet(Session session)
        {
            // Fails the test if no status arrives within 60 seconds. The loop then resets and
            // waits three seconds at a time, returning only after three full seconds with no new
            // status: statuses at 0 s and 2 s make it return at about 5 s.
            Assert.True(session.Callback.StatusSent.Wait(TimeSpan.FromSeconds(60)));
            do
            {
                session.Callback.StatusSent.Reset();
            } while (session.Callback.StatusSent.Wait(TimeSpan.FromSeconds(3)));
        }

        /// The enterprise as the cloud holds it, read through the SDK's loader.
        public class Snapshot
        {
            /// <summary>
            /// Data, Roles and Queued are filled by the loaders in the constructor and stay
            /// readable after its sign-in is disposed; TreeKey is the key Name uses to decrypt node
            /// and role data.
            /// </summary>
            public readonly EnterpriseData Data = new EnterpriseData();
            public readonly RoleData Roles = new RoleData();
            public readonly QueuedTeamData Queued = new QueuedTeamData();
            public readonly byte[] TreeKey;

            /// <summary>
            /// Loads the signed-in enterprise first; for a managed company it then logs in to it
            /// and loads again into the same Data, Roles and Queued objects, and TreeKey is
            /// replaced by that company's key.
            /// </summary>
            public Snapshot(int managedCompanyId = 0)
            {
                using (var auth = SignIn(new InMemoryConfigurationStorage()))
                {
                    var loader = new EnterpriseLoader(auth, Data, Roles, Queued, new ManagedCompanyData());
                    loader.Load().Wait();
                    TreeKey = loader.TreeKey;
                    if (managedCompanyId > 0)
                    {
                        var mc = new ManagedCompanyAuth();
                        mc.LoginToManagedCompany(loader, managedCompanyId).Wait();
                        loader = new EnterpriseLoader(mc, Data, Roles, Queued);
                        loader.Load().Wait();
                        TreeKey = loader.TreeKey;
                    }
                }
            }

            /// <summary>
            /// Base64url-decodes the stored text, decrypts it with AES v1 under TreeKey and parses
            /// the JSON for its display name.
            /// </summary>
            public string Name(string encryptedData) =>
                ApiCommands.ParseKeeperJsonData<EnterpriseEntityData>(CryptoUtils.DecryptAesV1(CryptoUtils.Base64UrlDecode(encryptedData), TreeKey)).DisplayName;
            /// <summary>
            /// Sorted with the default string comparer, not ordinally, which is why the tests
            /// expect "example.com" between "Example Enterprise" and "Sales"; an ordinal sort would
            /// put the lowercase name after "Sales".
            /// </summary>
            public string[] NodeNames => Data.Nodes.Select(x => Name(x.EncryptedData)).OrderBy(x => x).ToArray();
            public string[] Emails => Data.Users.Select(x => x.Email).OrderBy(x => x).ToArray();
            public string[] TeamNames => Data.Teams.Select(x => x.Name).OrderBy(x => x).ToArray();
        }

        /// Plays a user accepting the invitation: the cloud state gets an active user with an account and keys.
        public static void AcceptInvitation(string email)
        {
            // Requires the state file to exist, so Register must have run. The JSON is read
            // through the JSON-to-XML mapping: values become elements with a type attribute, and
            // array entries are elements named item, which is how the account is appended below.
            var file = Path.Combine(ServiceFixture.DataFolder, "cloud-state.json");
            XElement state;
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(file), XmlDictionaryReaderQuotas.Max))
                state = XElement.Load(reader);
            // Single throws when the email is missing from the state or listed twice.
            var user = state.Element("users").Elements().Single(x => x.Element("email").Value == email);
            user.Element("status").Value = "active";
            CryptoUtils.GenerateRsaKey(out var rsaPrivate, out var rsaPublic);
            CryptoUtils.GenerateEcKey(out var ecPrivate, out var ecPublic);
            // Builds a string-typed element, the mapping's form of a JSON string property.
            XElement S(string name, string value) => new XElement(name, new XAttribute("type", "string"), value);
            // The new account copies the user's enterprise_id and gets a random 32-byte data key
            // and fresh RSA and EC key pairs, all as base64url text; the password is a literal.
            state.Element("accounts").Add(new XElement("item", new XAttribute("type", "object"),
                S("username", email), S("password", "accepted"),
                new XElement("enterprise_id", new XAttribute("type", "number"), user.Element("enterprise_id").Value),
                S("data_key", CryptoUtils.GenerateEncryptionKey().Base64UrlEncode()),
                S("rsa_private", CryptoUtils.UnloadRsaPrivateKey(rsaPrivate).Base64UrlEncode()), S("rsa_public", CryptoUtils.UnloadRsaPublicKey(rsaPublic).Base64UrlEncode()),
                S("ec_private", CryptoUtils.UnloadEcPrivateKey(ecPrivate).Base64UrlEncode()), S("ec_public", CryptoUtils.UnloadEcPublicKey(ecPublic).Base64UrlEncode())));
            // Drops every element the reader marked as JSON null before writing, so those
            // properties are absent from the rewritten file rather than null.
            state.Descendants().Where(x => (string)x.Attribute("type") == "null").Remove();
            // File.Create truncates the existing file, so the whole state is written anew.
            using (var fs = File.Create(file))
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(fs))
                state.WriteTo(writer);
        }

        public static void ConfigureDirectory(Session session)
        {
            // Starts from the service's current settings and points them at the local directory
            // without SSL; the bind password goes through session.Encrypt, and the domains come
            // from the directory tests' own settings. The reset, set and quiet wait follow the
            // same order as in Register.
            var es = session.Service.GetEnterpriseSettings();
            es.LDAPHost = "127.0.0.1";
            es.LDAPPort = "389";
            es.LDAPSSL = false;
            es.IsOpenLDAP = true;
            es.LDAPUser = "cn=admin,dc=example,dc=com";
            es.LDAPPass = session.Encrypt("secret");
            es.Domains = DirectoryTests.Settings().Domains.Select(d => new DomainSettings(d)).ToArray();
            es.LdapAttributes = new[] { new LdapAttribute { Attribute = "EMail", Value = "mail" } };
            session.Callback.StatusSent.Reset();
            session.Service.SetEnterpriseSettings(es);
            WaitForQuiet(session);
        }

        public static void RunCycle(Session session, bool zeroOverride = false)
        {
            // Reset before starting, so a PollingDone left set by an earlier cycle cannot end the
            // wait early; the test fails if the cycle takes over 120 seconds. zeroOverride is
            // passed straight to the service.
            session.Callback.PollingDone.Reset();
            session.Service.RunCycle(zeroOverride);
            Assert.True(session.Callback.PollingDone.Wait(TimeSpan.FromSeconds(120)));
        }

        [Fact]
        public void OnlyAnAdministratorMayRegisterTheBridge()
        {
            // Starts from a fresh cloud state as Register does; no bridge is registered in this
            // test.
            File.Delete(Path.Combine(ServiceFixture.DataFolder, "cloud-state.json"));
            const long bridgeNode = 22767621636098;
            // Two independent sign-ins, each with its own storage: the same privilege check on the
            // bridge node is denied for the plain user and granted for the admin.
            using (var user = SignIn(new InMemoryConfigurationStorage(), "user@example.com", "User-Pa55"))
            using (var admin = SignIn(new InMemoryConfigurationStorage()))
            {
                Assert.True(user.IsAuthenticated());
                Assert.False(user.AuthContext.IsEnterpriseAdmin);
                Assert.False(user.CheckPrivileges(bridgeNode, new[] { "manage_teams" }).Result.Privileges.Single(x => x.Key == "manage_teams").Permitted);
                Assert.True(admin.AuthContext.IsEnterpriseAdmin);
                Assert.True(admin.CheckPrivileges(bridgeNode, new[] { "manage_teams" }).Result.Privileges.Single(x => x.Key == "manage_teams").Permitted);
            }
        }

        [Fact]
        public void ConsolePublishRunsACycleAndFollowsItsProgress()
        {
            using (var session = new Session())
            {
                Register(session);
                ConfigureDirectory(session);
                var console = ServiceFixture.Console();
                try
                {
                    var progress = new System.Collections.Concurrent.ConcurrentQueue<string>();
                    var sleeping = new ManualResetEventSlim();
                    // Only polling refreshes are recorded, as "data message"; the Sleeping message
                    // ends the wait below.
                    console.RefreshEvent += (mode, data, message) =>
                    {
                        if (mode != RefreshType.Polling) return;
                        progress.Enqueue(data + " " + message);
                        if (message == "Sleeping") sleeping.Set();
                    };
                    // The cycle is started through the console, so its progress reaches the
                    // handler through the console's RefreshEvent.
                    console.RunCycle(false);
                    Assert.True(sleeping.Wait(TimeSpan.FromSeconds(120)));
                    Assert.Equal("0 Start", progress.First());
                    Assert.Equal(3, console.GetKeeperEntUserCount());
                }
                finally
                {
                    // Closed in finally, so the console is released even when an assert fails.
                    ServiceFixture.Close(console);
                }
            }
        }

        [Fact]
        public void CloudNodesAreMatchedByPathBeforeNewOnesAreAdded()
        {
            using (var session = new Session())
            {
                Register(session);
                long domainNode, corpNode;
                using (var auth = SignIn(new InMemoryConfigurationStorage()))
                {
                    var loader = new EnterpriseLoader(auth, new EnterpriseData());
                    loader.Load().Wait();
                    var bridgeNode = session.Service.GetBridgeSettings().Bridge.NodeId;
                    // Two consecutive ids are taken from the start of the allocated range:
                    // example.com under the bridge node and Corp under example.com, each encrypted
                    // with the loader's tree key, which is why Load runs first.
                    var ids = EncCommands.AllocateEnterpriseIDs(auth).Result;
                    domainNode = ids.Item1;
                    corpNode = ids.Item1 + 1;
                    var commands = new[] { Tuple.Create(domainNode, bridgeNode, "example.com"), Tuple.Create(corpNode, domainNode, "Corp") }.Select(x =>
                    {
                        var node = new KeeperNode { DisplayName = x.Item3 };
                        node.GetObjectEncryptedData(loader.TreeKey);
                        return (IExecuteSubCommand)new NodeAddUpdateCommand { Command = "node_add", NodeId = x.Item1, ParentId = x.Item2, EncryptedData = node.EncryptedData };
                    });
                    // Select is lazy, so the nodes are built and encrypted only when
                    // ExecuteCommand enumerates the commands; every sub-command must succeed.
                    Assert.True(commands.ExecuteCommand(auth).Result.Results.All(x => x.IsSuccess));
                }

                ConfigureDirectory(session);
                RunCycle(session);
                var snapshot = new Snapshot();
                // Each name appears once, so the cycle reused the two nodes made above instead of
                // adding its own, and the directory's children sit under the original Corp id.
                Assert.Equal(new[] { "Backend", "Corp", "Directory Bridge", "Engineering", "Example Enterprise", "example.com", "Sales" }, snapshot.NodeNames);
                Assert.Equal("Corp", snapshot.Name(snapshot.Data.Nodes.Single(x => x.Id == corpNode).EncryptedData));
                Assert.Contains(snapshot.Data.Nodes, x => x.ParentNodeId == corpNode);
            }
        }

        [Fact]
        public void EmptyDirectoryAnswerKeepsTeamsUnlessOverridden()
        {
            using (var session = new Session())
            {
                Register(session);
                ConfigureDirectory(session);
                RunCycle(session);
                var es = session.Service.GetEnterpriseSettings();
                // The password read back is decrypted and encrypted again with session.Encrypt
                // before saving, the same form ConfigureDirectory gives it; the new filters match
                // no user and no team.
                es.LDAPPass = session.Encrypt(session.Decrypt(es.LDAPPass));
                es.Domains[0].UserFilter = "(uid=nobody)";
                es.Domains[0].TeamFilter = "(cn=nobody)";
                session.Callback.StatusSent.Reset();
                session.Service.SetEnterpriseSettings(es);
                WaitForQuiet(session);

                // Only active users are kept by the guard; invited ones are deleted either way.
                RunCycle(session);
                // Without the override, an empty directory answer leaves all three teams in place;
                // the same cycle with zeroOverride removes them.
                Assert.Equal(3, new Snapshot().TeamNames.Length);

                RunCycle(session, true);
                Assert.Empty(new Snapshot().TeamNames);
            }
        }

        [Fact]
        public void ManagedCompanyCycleRunsAgainstThatCompany()
        {
            using (var session = new Session())
            {
                // Registers as managed company 5302; the asserts below find the directory's nodes
                // and users in that company, while the MSP's own enterprise keeps only its two
                // nodes.
                Register(session, 5302);
                ConfigureDirectory(session);
                RunCycle(session);
                var mc = new Snapshot(5302);
                Assert.Equal(new[] { "Backend", "Corp", "Engineering", "Example Managed Company", "example.com", "MC Bridge", "Sales" }, mc.NodeNames);
                Assert.Equal(new[] { "alice@example.com", "bob@example.com", "dave@example.com" }, mc.Emails);
                Assert.Equal(new[] { "Directory Bridge", "Example Enterprise" }, new Snapshot().NodeNames);
            }
        }

        [Fact]
        public void RegistrationAndSyncCyclesMirrorTheDirectory()
        {
            using (var session = new Session())
            {
                Register(session);
                // Register's quiet wait has already passed, so this status follows the service's
                // own sign-in.
                Assert.False(session.Service.GetStatus().HasFlag(ServiceErrorType.KEEPEROFFLINE));

                ConfigureDirectory(session);
                RunCycle(session);
                var first = new Snapshot();
                Assert.Equal(new[] { "Backend", "Corp", "Directory Bridge", "Engineering", "Example Enterprise", "example.com", "Sales" }, first.NodeNames);
                Assert.Equal(new[] { "admin@example.com", "alice@example.com", "bob@example.com", "dave@example.com" }, first.Emails);
                // Users created by the cycle stay invited; Bob is then directly in the role but
                // only queued for the Engineers team.
                Assert.All(first.Data.Users.Where(x => x.Email != Admin), x => Assert.Equal(UserStatus.Invited, x.UserStatus));
                Assert.Equal(new[] { "Engineers", "Evdavan Admins", "Sales Team" }, first.TeamNames);
                var role = Assert.Single(first.Roles.Roles);
                Assert.Equal("Engineers", first.Name(role.EncryptedData));
                var bob = first.Data.Users.Single(x => x.Email == "bob@example.com").Id;
                Assert.Equal(new[] { bob }, first.Roles.GetUsersForRole(role.Id));
                var engineers = first.Data.Teams.Single(x => x.Name == "Engineers").Uid;
                Assert.Equal(new[] { bob }, first.Queued.GetQueuedUsersForTeam(engineers));
                // The service counts three users while the snapshot lists four emails including
                // the admin, and a progress entry beginning with "5 " must have been reported.
                Assert.Equal(3, session.Service.GetKeeperUserCount());
                Assert.Contains(session.Callback.Progress, x => x.StartsWith("5 "));
                AcceptInvitation("bob@example.com");
                AcceptInvitation("dave@example.com");
                // Active users waiting in teams: the service's statistics send a team approval notification.
                session.Callback.StatusSent.Reset();
                // Saving the unchanged bridge settings makes the service sign in again and send a
                // status, now with the two accepted users in the cloud state.
                session.Service.SetBridgeSettings(session.Service.GetBridgeSettings());
                WaitForQuiet(session);
                Assert.Contains(session.Callback.Notifications, x => x.Type == NotificationTypes.team && x.Title == "Team Approvals");

                // The directory changes: a user and an OU go, a group is renamed, a user is locked.
                try
                {
                    DirectoryTests.Ldap("ldapdelete", "", "uid=alice,ou=Sales,ou=Corp,dc=example,dc=com");
                    DirectoryTests.Ldap("ldapdelete", "", "cn=Sales Team,ou=Sales,ou=Corp,dc=example,dc=com");
                    DirectoryTests.Ldap("ldapdelete", "", "ou=Sales,ou=Corp,dc=example,dc=com");
                    DirectoryTests.Ldap("ldapmodrdn", "", "-r", "cn=Engineers,ou=Engineering,ou=Corp,dc=example,dc=com", "cn=Developers");
                    DirectoryTests.Ldap("ldapadd", "dn: ou=Ops,ou=Corp,dc=example,dc=com\nobjectClass: organizationalUnit\nou: Ops\n\ndn: ou=Night,ou=Ops,ou=Corp,dc=example,dc=com\nobjectClass: organizationalUnit\nou: Night\n");
                    DirectoryTests.Ldap("ldapmodify", "dn: uid=bob,ou=Backend,ou=Engineering,ou=Corp,dc=example,dc=com\nchangetype: modify\nadd: pwdAccountLockedTime\npwdAccountLockedTime: 000001010000Z\n", "-e", "relax");
                    // Two cycles are requested back to back after a single reset: the second
                    // arrives while the first still runs, so a progress entry ending in InProgress
                    // is expected, and only one PollingDone is awaited.
                    session.Callback.PollingDone.Reset();
                    session.Service.RunCycle(false);
                    session.Service.RunCycle(false);
                    Assert.True(session.Callback.PollingDone.Wait(TimeSpan.FromSeconds(120)));
                    Assert.Contains(session.Callback.Progress, x => x.EndsWith("InProgress"));

                    var second = new Snapshot();
                    Assert.Equal(new[] { "Backend", "Corp", "Directory Bridge", "Engineering", "Example Enterprise", "example.com", "Night", "Ops" }, second.NodeNames);
                    // Alice, still invited, left the directory: deleted. Bob, active, is locked there: disabled.
                    Assert.Equal(new[] { "admin@example.com", "bob@example.com", "dave@example.com" }, second.Emails);
                    Assert.Equal(UserStatus.Disabled, second.Data.Users.Single(x => x.Email == "bob@example.com").UserStatus);
                    // Dave's queued membership of the administrators' team is approved now that he is active.
                    var dave = second.Data.Users.Single(x => x.Email == "dave@example.com").Id;
                    Assert.Contains(dave, second.Data.GetUsersForTeam(second.Data.Teams.Single(x => x.Name == "Evdavan Admins").Uid));
                    Assert.Equal(new[] { "Developers", "Evdavan Admins" }, second.TeamNames);
                    // Engineers renamed to Developers keeps its uid, so the team was renamed
                    // rather than replaced, while the role named Engineers is gone.
                    Assert.Equal(engineers, second.Data.Teams.Single(x => x.Name == "Developers").Uid);
                    Assert.Empty(second.Roles.Roles);

                    // A further cycle with no directory change must leave node names, user ids
                    // with statuses and team uids with names exactly as they were.
                    RunCycle(session);
                    var third = new Snapshot();
                    Assert.Equal(second.NodeNames, third.NodeNames);
                    Assert.Equal(second.Data.Users.Select(x => x.Id + " " + x.UserStatus), third.Data.Users.Select(x => x.Id + " " + x.UserStatus));
                    Assert.Equal(second.Data.Teams.Select(x => x.Uid + x.Name), third.Data.Teams.Select(x => x.Uid + x.Name));

                    // A removed subtree is deleted deepest first, or its parent would not be empty.
                    DirectoryTests.Ldap("ldapdelete", "", "-r", "ou=Ops,ou=Corp,dc=example,dc=com");
                    RunCycle(session);
                    Assert.Equal(new[] { "Backend", "Corp", "Directory Bridge", "Engineering", "Example Enterprise", "example.com" }, new Snapshot().NodeNames);
                }
                finally
                {
                    // Runs even when an assert fails, after the LDAP entries above were deleted,
                    // renamed or changed in place.
                    ServiceFixture.Run("stubs/ldap/start.sh");
                }
            }
        }
    }
}
