/*
 * Tests the directory queries against the seeded LDAP stub and directory-based administrator
 * login. `Settings` builds a `ServiceSettings` that points at the stub and fills in its one domain
 * by querying the directory, and the query tests start from that object. `Ldap` runs the OpenLDAP
 * command-line tools to add or change entries for one test, and each test undoes its change in a
 * `finally` block so the seeded tree stays as other tests expect. The login tests go through a
 * live service `Session` and poll its status flags after changing the stored bind password.
 */
using System.Linq;
using BrivaLin;
using BrivaLin.Data;
using Xunit;

namespace Tests
{
    /// <summary>The directory queries against the seeded directory server (stubs/ldap), started by the service fixture.</summary>
    [Collection("service")]
    public class DirectoryTests
    {
        /// <summary>
        /// Builds settings that bind as the stub's admin account, then asks the directory for its
        /// domains, so the stub must already be running. The role filter matches only the Engineers
        /// group, and the team filter matches every groupOfNames entry.
        /// </summary>
        public static ServiceSettings Settings()
        {
            var settings = new ServiceSettings
            {
                LDAPHost = "127.0.0.1", LDAPPort = "389", IsOpenLDAP = true, LDAPSSL = false,
                LDAPUser = "cn=admin,dc=example,dc=com", LDAPPass = "secret",
            };
            // Maps the EMail field to the directory's mail attribute, which the Email assertions
            // below read.
            settings.ADAttributes.Add(new LdapAttribute { Attribute = "EMail", Value = "mail" });
            // `Single` throws unless the directory reports exactly one domain.
            var domain = settings.QueryDomains().Single();
            settings.Domains.Add(new KSDomain(true)
            {
                DomainGuid = domain.ADGUID,
                DNPath = domain.DNPath,
                DomainName = domain.DomainName,
                NodeFilter = KSDomain.DefaultLdapNodeFilter,
                UserFilter = KSDomain.DefaultLdapUserFilter,
                RoleFilter = "(cn=Engineers)",
                TeamFilter = "(objectClass=groupOfNames)",
            });
            return settings;
        }

        [Fact]
        public void ConsoleDomainListMergesTheSavedEntriesWithTheDirectory()
        {
            var settings = Settings();
            // The saved domain gets a user filter that differs from the default, so the merge can
            // be seen keeping the saved filters.
            settings.Domains[0].UserFilter = "(uid=bob)";
            // A saved domain whose GUID the directory does not report; the single result shows
            // that such an entry is dropped from the merged list.
            settings.Domains.Add(new KSDomain(true) { DomainGuid = "gone", DomainName = "old.example.com" });
            // Starts as a non-null dictionary, so the later null assertion proves the callback ran
            // and was given null.
            var checkedDomains = new System.Collections.Generic.Dictionary<string, string>();
            var domain = Assert.Single(GarleRio.SettingsExtensions.LoadDomainList(settings, errors => checkedDomains = errors));
            Assert.Equal(settings.Domains[0].DomainGuid, domain.DomainGuid);
            Assert.Equal("(uid=bob)", domain.UserFilter);
            Assert.Equal("(cn=Engineers)", domain.RoleFilter);
            // In LDAP mode no bind check runs: the callback gets null at once.
            Assert.Null(checkedDomains);
        }

        [Fact]
        public void UserQueryPagesThroughMoreEntriesThanOnePage()
        {
            // LDIF text: an organizational unit first, so the 150 entries below have a parent. A
            // blank line ends each record.
            var ldif = new System.Text.StringBuilder("dn: ou=Bulk,dc=example,dc=com\nobjectClass: organizationalUnit\nou: Bulk\n\n");
            for (var i = 0; i < 150; i++)
            {
                ldif.Append($"dn: uid=bulk{i},ou=Bulk,dc=example,dc=com\nobjectClass: inetOrgPerson\nuid: bulk{i}\ncn: Bulk {i}\nsn: Bulk\nmail: bulk{i}@example.com\n\n");
            }
            // The `try`/`finally` removes the whole subtree with a recursive delete, even when an
            // assertion fails, so later tests see only the seeded entries.
            Ldap("ldapadd", ldif.ToString());
            try
            {
                var emails = Settings().AdUserQuery().Select(x => x.Email).ToList();
                // The query must return all 150 added entries plus the four already in the
                // directory, 154 in all, even though that is more than one page.
                Assert.Equal(154, emails.Count);
                Assert.Contains("bulk149@example.com", emails);
            }
            finally
            {
                Ldap("ldapdelete", "", "-r", "ou=Bulk,dc=example,dc=com");
            }
        }

        /// <summary>
        /// Runs one of the ldap tools with a simple bind as the admin account. It writes `input` to
        /// the tool's stdin and fails the test on a non-zero exit code.
        /// </summary>
        public static void Ldap(string tool, string input, params string[] args)
        {
            // Each extra argument is wrapped in double quotes, so a DN containing commas or spaces
            // stays one argument.
            var psi = new System.Diagnostics.ProcessStartInfo(tool, "-x -H ldap://127.0.0.1:389 -D cn=admin,dc=example,dc=com -w secret " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                p.StandardInput.Write(input);
                // Closing stdin ends the LDIF input; without this the tool would keep waiting for
                // more records.
                p.StandardInput.Close();
                // Standard output is drained before `WaitForExit`, so the tool cannot block on a
                // full pipe.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void QueriesReturnTheSeededTree()
        {
            var settings = Settings();
            Assert.Equal("example.com", settings.Domains[0].DomainName);

            var tree = settings.QueryADTree();
            Assert.True(tree.Success, tree.Message);
            var nodes = tree.ResultList.Cast<TreeNode>().ToList();
            var backend = nodes.Single(x => x.Name == "Backend");
            // The tree is linked by GUIDs: the Backend node's `ParentGUID` must equal the `ADGUID`
            // of the Engineering node.
            Assert.Equal("Engineering", nodes.Single(x => x.ADGUID == backend.ParentGUID).Name);

            var roles = settings.LDAPRoleQuery(nodes);
            Assert.True(roles.Success, roles.Message);
            Assert.Equal(new[] { "Engineers" }, roles.ResultList.Cast<KSRole>().Select(x => x.Name));
            var teams = settings.LDAPTeamQuery(nodes);
            // Sorted before comparing, because the assertion does not rely on the order the
            // directory returns.
            Assert.Equal(new[] { "Engineers", "Evdavan Admins", "Sales Team" }, teams.ResultList.Cast<KSTeam>().Select(x => x.Name).OrderBy(x => x));

            // An account past its shadowExpire day is disabled.
            const string alice = "dn: uid=alice,ou=Sales,ou=Corp,dc=example,dc=com\nchangetype: modify\n";
            // `shadowExpire` counts days since 1970, so a value of 1 lies long in the past. The
            // shadowAccount class is added in the same change so the attribute is allowed on the
            // entry.
            Ldap("ldapmodify", alice + "add: objectClass\nobjectClass: shadowAccount\n-\nadd: shadowExpire\nshadowExpire: 1\n");
            ADQueryResult users;
            try
            {
                users = settings.LDAPUserQuery(nodes, roles.ResultList.Cast<KSRole>(), teams.ResultList.Cast<KSTeam>());
            }
            finally
            {
                // Undoes the change in reverse order: the attribute first, then the class that
                // permits it.
                Ldap("ldapmodify", alice + "delete: shadowExpire\n-\ndelete: objectClass\nobjectClass: shadowAccount\n");
            }
            Assert.True(users.Success, users.Message);
            var list = users.ResultList.Cast<KSUser>().ToList();
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "carol@example.com", "dave@example.com" }, list.Select(x => x.Email).OrderBy(x => x));
            // This account is disabled by the seeded data itself, not by the change above.
            Assert.True(list.Single(x => x.Email == "carol@example.com").IsDisabled);
            Assert.True(list.Single(x => x.Email == "alice@example.com").IsDisabled);
            Assert.False(list.Single(x => x.Email == "bob@example.com").IsDisabled);
            var schema = settings.GetSchemaAttributes("user").ToList();
            Assert.Contains("employeeNumber", schema);
            Assert.Contains("sn", schema);
            // The user must be linked to at least one team and one role found by the two earlier
            // queries.
            var bob = list.Single(x => x.Email == "bob@example.com");
            Assert.NotEmpty(bob.MemberOfTeam);
            Assert.NotEmpty(bob.MemberOfRole);
        }
    }
}

namespace Tests
{
    [Collection("service")]
    public class DirectoryLoginTests
    {
        [Fact]
        public void AdministratorLoginIsCheckedAgainstTheDirectory()
        {
            using (var session = new Session())
            {
                CloudTests.ConfigureDirectory(session);
                // Kept as returned by the service; its password is later replaced with
                // session-encrypted text before it is sent back.
                var es = session.Service.GetEnterpriseSettings();

                // A copy whose password is decrypted with the session key, so it can bind to the
                // directory directly.
                var saved = new ServiceSettings(session.Service.GetEnterpriseSettings());
                saved.LDAPPass = session.Decrypt(saved.LDAPPass);
                Assert.Contains(saved.QueryADTree().ResultList.Cast<TreeNode>(), x => x.Name == "Backend");

                const string dave = "uid=dave,ou=Corp,dc=example,dc=com";
                Assert.False(session.Service.Login("uid=alice,ou=Sales,ou=Corp,dc=example,dc=com", session.Encrypt("alice-pass"), "127.0.0.1", "", false, false, 0));
                // The same credentials that succeed on the next line fail when the address
                // argument is a host name instead of the IP.
                Assert.False(session.Service.Login(dave, session.Encrypt("dave-pass"), "localhost", "", false, false, 0));
                Assert.True(session.Service.Login(dave, session.Encrypt("dave-pass"), "127.0.0.1", "", false, false, 0));

                Assert.True(WaitForStatus(session, s => !s.HasFlag(ServiceErrorType.ADOFFLINE) && !s.HasFlag(ServiceErrorType.ADLOGIN)));

                // A wrong bind password must raise the ADLOGIN flag. Restoring the right one must
                // clear it again, which leaves the service usable for later tests.
                es.LDAPPass = session.Encrypt("wrong");
                session.Service.SetEnterpriseSettings(es);
                Assert.True(WaitForStatus(session, s => s.HasFlag(ServiceErrorType.ADLOGIN)));
                es.LDAPPass = session.Encrypt("secret");
                session.Service.SetEnterpriseSettings(es);
                Assert.True(WaitForStatus(session, s => !s.HasFlag(ServiceErrorType.ADLOGIN)));
            }
        }

        /// <summary>
        /// Polls the service status up to 50 times, 200 ms apart (about 10 seconds). It returns
        /// false instead of throwing, so the caller's assertion reports the timeout.
        /// </summary>
        private static bool WaitForStatus(Session session, System.Func<ServiceErrorType, bool> condition)
        {
            for (var i = 0; i < 50; i++)
            {
                if (condition(session.Service.GetStatus())) return true;
                System.Threading.Thread.Sleep(200);
            }
            return false;
        }
    }
}
