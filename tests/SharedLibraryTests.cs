/*
 * Unit tests of the shared library that need no running service: server name checks per
 * environment, settings equality, proxy authentication parsing, admin login storage round trips,
 * value encryption including the older ECB format, DN splitting, and translation fallback. Tests
 * that change process-wide state, namely the `ApiSites` singleton's environment and the thread's
 * UI culture, restore it in a `finally` block.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using BrivaLin;
using BrivaLin.Api;
using BrivaLin.Data;
using BrivaLin.Translations;
using KeeperSecurity.Utils;
using Xunit;

namespace Tests
{
    public class SharedLibraryTests
    {
        [Fact]
        public void ServerNameIsCheckedAgainstTheEnvironment()
        {
            // A shared singleton: its environment is saved here and restored in `finally`, so
            // other tests see the original value.
            var sites = ApiSites.Instance;
            var env = sites.Env;
            try
            {
                sites.Env = Env.QA;
                // The host check ignores case; the upper-case name is accepted while the default
                // host comes back in lower case.
                Assert.True(sites.IsServerValid("QA.keepersecurity.com"));
                Assert.False(sites.IsServerValid("keepersecurity.com"));
                Assert.Equal("qa.keepersecurity.com", sites.DefaultHost);
                sites.Env = Env.PROD;
                Assert.True(sites.IsServerValid("keepersecurity.eu"));
                // An empty server name is rejected.
                Assert.False(sites.IsServerValid(""));
                Assert.Equal("https://keepersecurity.com/console", sites.GetAdminConsoleUrl(null).ToString());
            }
            finally
            {
                sites.Env = env;
            }
        }

        [Fact]
        public void SettingsThatDifferInTheServiceAddressAreNotEqual()
        {
            var saved = new ServiceSettings { ServiceIPAddress = "10.0.0.1" };
            var edited = new ServiceSettings(saved);
            // The copy constructor yields an equal object, and `Equals` then shows it takes the
            // service address into account.
            Assert.True(saved.Equals(edited));
            edited.ServiceIPAddress = "10.0.0.2";
            Assert.False(saved.Equals(edited));
        }

        [Fact]
        public void ProxyAuthenticationMethodsAreParsedFromTheHeader()
        {
            // A comma-separated list of schemes: parameters after the first space (the realm) are
            // dropped. A null header, or one with no recognized scheme, falls back to Basic alone.
            Assert.Equal(new[] { "Digest", "Basic" }, Settings.ParseProxyAuthentication("Digest,Basic realm=\"x\""));
            Assert.Equal(new[] { "Basic" }, Settings.ParseProxyAuthentication(null));
            Assert.Equal(new[] { "Basic" }, Settings.ParseProxyAuthentication("Negotiate"));
        }

        [Fact]
        public void AdminLoginSurvivesTheConfigurationStorageRoundTrip()
        {
            var info = new KeeperAdminLoginInfo
            {
                UserName = "admin@example.com",
                KeeperServer = "keepersecurity.com",
                ServerKeyId = 7,
                DeviceToken = "device-token",
                DevicePrivateKey = new byte[] { 1, 2, 3 },
                ResumptionCode = "clone-code",
            };
            // Converts to the configuration-storage form and back; each field asserted below must
            // survive both steps.
            var back = info.ToConfigurationStorage().ToAdminLoginInfo();
            Assert.Equal(info.UserName, back.UserName);
            Assert.Equal(info.KeeperServer, back.KeeperServer);
            Assert.Equal(7, back.ServerKeyId);
            Assert.Equal(info.DeviceToken, back.DeviceToken);
            Assert.Equal(info.DevicePrivateKey, back.DevicePrivateKey);
            Assert.Equal("clone-code", back.ResumptionCode);
        }

        [Fact]
        public void ValueEncryptionRoundTripsAndReadsLegacyValues()
        {
            var key = CryptoUtils.GenerateEncryptionKey().Base64UrlEncode();
            var enc = KPLib.EncryptValue("secret", key);
            Assert.NotEqual("secret", enc);
            Assert.Equal("secret", KPLib.DecryptValue(enc, key));

            // Values written before AES-GCM were AES-ECB with PKCS7 padding.
            using (var aes = new System.Security.Cryptography.AesManaged { Key = CryptoUtils.Base64UrlDecode(key), Mode = System.Security.Cryptography.CipherMode.ECB })
            {
                var plain = Encoding.UTF8.GetBytes("legacy");
                var legacy = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                Assert.Equal("legacy", KPLib.DecryptValue(System.Convert.ToBase64String(legacy), key));
            }
        }

        [Fact]
        public void DistinguishedNameSplitsOnUnescapedCommas()
        {
            // A backslash-escaped comma stays inside its part, and the escape is kept in the
            // output.
            Assert.Equal(new[] { "CN=Smith\\, John", "OU=Sales", "DC=example", "DC=com" },
                "CN=Smith\\, John,OU=Sales,DC=example,DC=com".ParseDistinguishedName().ToArray());
            // A name with only one part comes back as a single element.
            Assert.Equal(new[] { "DC=com" }, "DC=com".ParseDistinguishedName().ToArray());
        }

        [Fact]
        public void TranslationFallsBackToEnglish()
        {
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // With a French UI culture, `GetLanguageKey` must answer the English key. The
                // English table is then read by language key, then message key.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                var key = kpBridgeTranslation.GetLanguageKey();
                Assert.Equal("en-US", key);
                Assert.Equal("Register", kpBridgeTranslation.translations[key]["APPLYCODE"]);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }
    }
}
