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
        public static ServiceSettings Settings()
        {
            var settings = new ServiceSettings
            {
                LDAPHost = "127.0.0.1", LDAPPort = "3389", IsOpenLDAP = true, LDAPSSL = false,
                LDAPUser = "cn=admin,dc=example,dc=com", LDAPPass = "secret",
            };
            settings.ADAttributes.Add(new LdapAttribute { Attribute = "EMail", Value = "mail" });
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
        public void QueriesReturnTheSeededTree()
        {
            var settings = Settings();
            Assert.Equal("example.com", settings.Domains[0].DomainName);

            var tree = settings.QueryADTree();
            Assert.True(tree.Success, tree.Message);
            var nodes = tree.ResultList.Cast<TreeNode>().ToList();
            var backend = nodes.Single(x => x.Name == "Backend");
            Assert.Equal("Engineering", nodes.Single(x => x.ADGUID == backend.ParentGUID).Name);

            var roles = settings.LDAPRoleQuery(nodes);
            Assert.True(roles.Success, roles.Message);
            var teams = settings.LDAPTeamQuery(nodes);
            Assert.Equal(new[] { "Engineers", "Evdavan Admins", "Sales Team" }, teams.ResultList.Cast<KSTeam>().Select(x => x.Name).OrderBy(x => x));

            var users = settings.LDAPUserQuery(nodes, roles.ResultList.Cast<KSRole>(), teams.ResultList.Cast<KSTeam>());
            Assert.True(users.Success, users.Message);
            var list = users.ResultList.Cast<KSUser>().ToList();
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "carol@example.com", "dave@example.com" }, list.Select(x => x.Email).OrderBy(x => x));
            Assert.True(list.Single(x => x.Email == "carol@example.com").IsDisabled);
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
                var es = session.Service.GetEnterpriseSettings();
                es.LDAPHost = "127.0.0.1";
                es.LDAPPort = "3389";
                es.LDAPSSL = false;
                es.IsOpenLDAP = true;
                es.LDAPUser = "cn=admin,dc=example,dc=com";
                es.LDAPPass = session.Encrypt("secret");
                session.Service.SetEnterpriseSettings(es);

                const string dave = "uid=dave,ou=Corp,dc=example,dc=com";
                Assert.True(session.Service.Login(dave, session.Encrypt("dave-pass"), "127.0.0.1", "3389", false, false, 0));
                Assert.False(session.Service.Login(dave, session.Encrypt("wrong"), "127.0.0.1", "3389", false, false, 0));
                Assert.False(session.Service.Login("uid=alice,ou=Sales,ou=Corp,dc=example,dc=com", session.Encrypt("alice-pass"), "127.0.0.1", "3389", false, false, 0));
                Assert.False(session.Service.Login(dave, session.Encrypt("dave-pass"), "localhost", "3389", false, false, 0));
                session.Service.Login(dave, session.Encrypt("dave-pass"), "127.0.0.1", "3389", false, false, 0);

                var status = session.Service.GetStatus();
                Assert.False(status.HasFlag(ServiceErrorType.ADOFFLINE));
                Assert.False(status.HasFlag(ServiceErrorType.ADLOGIN));
            }
        }
    }
}
