/*
 * Read-only settings contracts. IServiceSettings holds the directory connection, polling and
 * attribute options, and lists one IDomainSettings per domain. Each IDomainSettings carries the
 * path, root node and LDAP filters used to select nodes, users, roles and teams in that domain.
 */
using System.Collections.Generic;

namespace BrivaLin.Service
{
    public interface IDomainSettings
    {
        string DomainGuid { get; }
        string DNPath { get; }
        string DomainName { get; }
        bool IsForestRoot { get; }
        string TopLevelNode { get; }
        string NodeFilter { get; }
        string UserFilter { get; }
        string RoleFilter { get; }
        string TeamFilter { get; }
    }

    public interface IServiceSettings
    {
        string LDAPHost { get; }
        /// <summary>
        /// The port is kept as a string, matching the Login operation's parameter.
        /// </summary>
        string LDAPPort { get; }
        string LDAPUser { get; }
        string LDAPPass { get; }
        bool LDAPSSL { get; }
        int CertificateIssueLevel { get; }
        bool UseGC { get; }
        bool ExportForest { get; }
        bool Debug { get; }
        string AdminGroup { get; }
        /// <summary>
        /// Each domain carries its own filters, so different domains can select different objects.
        /// </summary>
        IEnumerable<IDomainSettings> DomainList { get; }
        IEnumerable<LdapAttribute> UserAttributeList { get; }
        int PollingInterval { get; }
        string ServiceIPAddress { get; }
        string LocalIPAddress { get; }
        bool IsOpenLDAP { get; }
    }
}
