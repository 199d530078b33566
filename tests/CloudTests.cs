using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrivaLin;
using BrivaLin.Api;
using KeeperSecurity.Authentication;
using KeeperSecurity.Authentication.Sync;
using KeeperSecurity.Configuration;
using KeeperSecurity.Utils;
using Xunit;

namespace Tests
{
    /// <summary>Registration as the console does it, then the service resumes the session on its own.</summary>
    [Collection("service")]
    public class CloudTests
    {
        public const string Admin = "admin@example.com";

        public static AuthSync LoginAdmin(IConfigurationStorage storage)
        {
            var auth = new AuthSync(storage, new KeeperEndpoint(storage, ApiSites.Instance.DefaultHost)) { ResumeSession = true };
            auth.Login(Admin).Wait();
            ((PasswordStep)auth.Step).VerifyPassword("Admin-Pa55").Wait();
            return auth;
        }

        /// Registers a bridge seat and hands credentials and bridge settings to the service, as the console does.
        public static void Register(Session session, int managedCompanyId = 0)
        {
            File.Delete(Path.Combine(ServiceFixture.DataFolder, "cloud-state.json"));
            var storage = new InMemoryConfigurationStorage();
            using (var msp = LoginAdmin(storage))
            {
                AuthCommon auth = msp;
                if (managedCompanyId > 0)
                {
                    var loader = new KeeperSecurity.Enterprise.EnterpriseLoader(msp, new KeeperSecurity.Enterprise.ManagedCompanyData());
                    loader.Load().Wait();
                    var mc = new KeeperSecurity.Enterprise.ManagedCompanyAuth();
                    mc.LoginToManagedCompany(loader, managedCompanyId).Wait();
                    auth = mc;
                }
                var bridges = auth.GetAvailableBridges(null).Result;
                Assert.True(bridges.IsSuccess, bridges.message);
                var settings = new BridgeSettings { Bridge = bridges.Bridges[0], TreeKey = bridges.TreeKey, TransmissionKey = CryptoUtils.GenerateEncryptionKey() };
                var registered = auth.RegisterBridge(settings, CryptoUtils.Base64UrlDecode(bridges.PublicKey), bridges.KeyId, null).Result;
                Assert.True(registered.IsSuccess, registered.message);
                Assert.False(auth.GetAvailableBridges(null).Result.Bridges.Any(x => x.BridgeId == settings.Bridge.BridgeId));

                var info = storage.ToAdminLoginInfo();
                info.McEnterpriseId = managedCompanyId;
                info.DevicePrivateKey = CryptoUtils.EncryptAesV2(info.DevicePrivateKey, session.SessionKey);
                session.Service.SetAdminCredential(info);
                session.Service.SetBridgeSettings(new EntBridgeSettings
                {
                    TreeKey = CryptoUtils.EncryptAesV2(settings.TreeKey, session.SessionKey),
                    TransmissionKey = CryptoUtils.EncryptAesV2(settings.TransmissionKey, session.SessionKey),
                    Bridge = new EntBridgeSeat
                    {
                        BridgeId = settings.Bridge.BridgeId, NodeId = settings.Bridge.NodeId, NodeName = settings.Bridge.NodeName,
                        EnterpriseName = bridges.EnterpriseName, AdminAccountName = auth.Username, KeeperHost = auth.Endpoint.Server,
                    },
                });
            }
        }

        [Fact]
        public void RegisteredBridgeBringsTheCloudOnline()
        {
            using (var session = new Session())
            {
                Register(session);
                ServiceErrorType status = ServiceErrorType.KEEPEROFFLINE;
                for (var i = 0; i < 50 && status.HasFlag(ServiceErrorType.KEEPEROFFLINE); i++)
                {
                    Thread.Sleep(300);
                    status = session.Service.GetStatus();
                }
                Assert.False(status.HasFlag(ServiceErrorType.KEEPEROFFLINE));
                Assert.Equal(0, session.Service.GetKeeperUserCount());

                var es = session.Service.GetEnterpriseSettings();
                es.LDAPHost = "127.0.0.1";
                es.LDAPPort = "3389";
                es.LDAPSSL = false;
                es.IsOpenLDAP = true;
                es.LDAPUser = "cn=admin,dc=example,dc=com";
                es.LDAPPass = session.Encrypt("secret");
                es.Domains = DirectoryTests.Settings().Domains.Select(d => new DomainSettings(d)).ToArray();
                es.LdapAttributes = new[] { new LdapAttribute { Attribute = "EMail", Value = "mail" } };
                session.Service.SetEnterpriseSettings(es);
                Thread.Sleep(2000);
                session.Callback.PollingDone.Reset();
                session.Service.RunCycle(false);
                Assert.True(session.Callback.PollingDone.Wait(TimeSpan.FromSeconds(120)));
                File.Copy(Path.Combine(ServiceFixture.DataFolder, "cloud-state.json"), "/tmp/cloud-after-cycle.json", true);
            }
        }
    }
}
