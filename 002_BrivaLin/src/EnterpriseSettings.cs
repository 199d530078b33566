/*
 * Serializable snapshot of the service settings. The copy constructor reads any IServiceSettings,
 * turns its domains into DomainSettings and copies its attributes into an array. The two list
 * properties return empty sequences instead of null, so readers can enumerate them without null
 * checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BrivaLin.Service;

namespace BrivaLin
{
    [DataContract]
    public class EnterpriseSettings : IServiceSettings
    {
        public EnterpriseSettings()
        {
        }

        /// <summary>
        /// Copies the connection, filter, admin and polling values. AutomatedTeamApproval and
        /// IsOpenLDAP are not read from other and keep their default of false.
        /// </summary>
        public EnterpriseSettings(IServiceSettings other)
        {
            this.LDAPHost = other.LDAPHost;
            this.LDAPPort = other.LDAPPort;
            this.LDAPUser = other.LDAPUser;
            this.LDAPPass = other.LDAPPass;
            this.LDAPSSL = other.LDAPSSL;
            this.CertificateIssueLevel = other.CertificateIssueLevel;
            this.UseGC = other.UseGC;
            this.ExportForest = other.ExportForest;
            this.AdminGroup = other.AdminGroup;
            this.Debug = other.Debug;
            
            // A null DomainList leaves Domains null, and an empty one gives an empty array. In
            // both cases DomainList below yields an empty sequence.
            var dom = other.DomainList;
            if (dom != null)
            {
                this.Domains = dom.Select(x => new DomainSettings(x)).ToArray();
            }
            var list = other.UserAttributeList;
            if (list != null)
            {
                // ToArray makes a new array, but it holds the same LdapAttribute objects as the
                // source.
                this.LdapAttributes = list.ToArray();
            }
            this.PollingInterval = other.PollingInterval;
            this.ServiceIPAddress = other.ServiceIPAddress;
            this.LocalIPAddress = other.LocalIPAddress;
        }

        [DataMember]
        public string LDAPHost { get; set; }

        [DataMember]
        public string LDAPPort { get; set; }

        [DataMember]
        public string LDAPUser { get; set; }

        [DataMember]
        public string LDAPPass { get; set; }

        [DataMember]
        public bool LDAPSSL { get; set; }

        [DataMember]
        public int CertificateIssueLevel { get; set; }

        [DataMember]
        public int PollingInterval { get; set; }

        [DataMember]
        public string AdminGroup { get; set; }

        [DataMember]
        public bool Debug { get; set; }

        [DataMember]
        public bool ExportForest { get; set; }

        [DataMember]
        public bool UseGC { get; set; }

        [DataMember]
        public bool AutomatedTeamApproval { get; set; }

        [DataMember]
        public DomainSettings[] Domains { get; set; }

        [DataMember]
        public LdapAttribute[] LdapAttributes { get; set; }

        [DataMember]
        public string ServiceIPAddress { get; set; }

        [DataMember]
        public string LocalIPAddress { get; set; }

        [DataMember]
        public bool IsOpenLDAP { get; set; }

        public IEnumerable<IDomainSettings> DomainList
        {
            get
            {
                // The array itself is returned, not a copy, so callers enumerate the current
                // Domains.
                return this.Domains != null ? this.Domains : Enumerable.Empty<IDomainSettings>();
            }
        }

        public IEnumerable<LdapAttribute> UserAttributeList
        {
            get { return LdapAttributes ?? Enumerable.Empty<LdapAttribute>(); }
        }
    }
}
