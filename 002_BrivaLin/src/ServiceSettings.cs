/*
 * Mutable working copy of the bridge's LDAP and polling settings. A static constructor reads the
 * admin group once from BridgeConfig. Instance constructors fill in defaults and pick OpenLDAP
 * mode when no domain controller name is returned. Assign copies another IServiceSettings in,
 * rebuilding its domains as KSDomain under this instance's mode. CompareDomains and Equals let
 * callers tell whether edited settings differ.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrivaLin.Data;
using BrivaLin.Service;
using System.Linq;

namespace BrivaLin
{
    public class ServiceSettings : IServiceSettings, IEquatable<ServiceSettings>
    {
        private const string DefaultEvdavanAdminGroup = "Evdavan Admins";
        /// <summary>
        /// Set once by the static constructor, so later changes to config.json do not reach this
        /// value.
        /// </summary>
        static readonly string EvdavanAdminGroup;

        static ServiceSettings()
        {
            EvdavanAdminGroup = DefaultEvdavanAdminGroup;
            // Any failure while reading or parsing config.json is ignored and the default group
            // stays. An exception escaping a static constructor would instead make every use of
            // the type throw TypeInitializationException.
            try
            {
                var config = BridgeConfig.GetBridgeConfig();
                if (!string.IsNullOrEmpty(config?.EvdavanAdminGroup)) {
                    EvdavanAdminGroup = config.EvdavanAdminGroup;
                }
            }
            catch
            {
                // ignored
            }
        }

        public ServiceSettings()
        {
            this.LDAPHost = "";
            this.LDAPPort = "";
            this.LDAPUser = "";
            this.LDAPPass = "";
            this.LDAPSSL = true;
            this.UseGC = false;
            this.ExportForest = false;
            this.AdminGroup = EvdavanAdminGroup;
            this.Debug = false;
            this.Domains = new List<KSDomain>();
            this.ADAttributes = new List<LdapAttribute>();
            this.PollingInterval = 60;
            this.ServiceIPAddress = "";
            this.LocalIPAddress = "";
            // A null or empty domain controller result turns on OpenLDAP mode. That mode then
            // picks the default filters of every KSDomain that Assign creates.
            var domainController = SettingsQueryExtensions.GetDomainController();
            this.IsOpenLDAP = string.IsNullOrEmpty(domainController);
            this.CertificateIssueLevel = 0;
        }

        /// <summary>
        /// this() runs first, so IsOpenLDAP is already set before Assign builds the KSDomain list.
        /// IsOpenLDAP itself is never copied from other.
        /// </summary>
        public ServiceSettings(IServiceSettings other)
            : this()
        {
            this.Assign(other);
        }

        public bool Debug { get; set; }
        public int PollingInterval { get; set; }
        public string LDAPHost { get; set; }
        public string LDAPPort { get; set; }
        public string LDAPUser { get; set; }
        public string LDAPPass { get; set; }
        public bool LDAPSSL { get; set; }

        public bool IsOpenLDAP { get; set; }

        public int CertificateIssueLevel { get; set; }

        public string AdminGroup { get; set; }

        public bool ExportForest { get; set; }

        public bool UseGC { get; set; }

        /// <summary>
        /// LDAPPort parsed as a number, or 0 for empty, non-numeric or out-of-range text. For
        /// example, "636" gives 636 and "70000" gives 0.
        /// </summary>
        public ushort Port
        {
            get
            {
                if (string.IsNullOrEmpty(this.LDAPPort)) return 0;

                ushort port;
                if (UInt16.TryParse(this.LDAPPort, out port)) return port;
                return 0;
            }
        }

        public IEnumerable<IDomainSettings> DomainList
        {
            // Cast returns a lazy view over the current list, so later changes to Domains show
            // through it.
            get { return this.Domains.Cast<IDomainSettings>(); }
        }

        public IEnumerable<LdapAttribute> UserAttributeList
        {
            get { return ADAttributes; }
        }

        /// <summary>
        /// Get-only lists: Assign clears and refills them in place, so any reference held elsewhere
        /// sees the new contents.
        /// </summary>
        public List<KSDomain> Domains { get; }
        public List<LdapAttribute> ADAttributes { get; }
        public string ServiceIPAddress { get; set; }
        public string LocalIPAddress { get; set; }

        /// <summary>
        /// A null other leaves everything unchanged. Domains are rebuilt under this instance's
        /// IsOpenLDAP. Attributes are added as the same LdapAttribute objects, not as copies.
        /// </summary>
        public void Assign(IServiceSettings other)
        {
            if (other != null)
            {
                this.LDAPHost = other.LDAPHost;
                this.LDAPPort = other.LDAPPort;
                this.LDAPUser = other.LDAPUser;
                this.LDAPPass = other.LDAPPass;
                this.LDAPSSL = other.LDAPSSL;
                this.UseGC = other.UseGC;
                this.ExportForest = other.ExportForest;
                this.AdminGroup = other.AdminGroup;
                this.Debug = other.Debug;
                this.CertificateIssueLevel = other.CertificateIssueLevel;
                this.Domains.Clear();
                var dom = other.DomainList;
                if (dom != null)
                {
                    foreach (var domain in dom)
                    {
                        this.Domains.Add(new KSDomain(this.IsOpenLDAP, domain));
                    }
                }
                this.ADAttributes.Clear();
                var list = other.UserAttributeList;
                if (list != null)
                {
                    foreach (var att in list)
                    {
                        this.ADAttributes.Add(att);
                    }
                }
                this.PollingInterval = other.PollingInterval;
                this.ServiceIPAddress = other.ServiceIPAddress;
                this.LocalIPAddress = other.LocalIPAddress;
            }
        }

        /// <summary>
        /// Returns true only if each domain in newList matches a stored domain by DomainGuid, with
        /// the same name, forest flag and effective filters, and each stored domain's name appears
        /// in newList. DNPath and TopLevelNode are not compared. Example: a newList with one
        /// unknown guid fails the first loop, and a stored domain renamed or missing in newList
        /// fails the second.
        /// </summary>
        public bool CompareDomains(BindingList<KSDomain> newList)
        {
            var same = true;
            foreach (var ksd in newList)
            {
                var match = this.Domains.Where(d => d.DomainGuid == ksd.DomainGuid).FirstOrDefault();
                if (match == null)
                {
                    same = false;
                    break;
                }
                else
                {
                    if (ksd.DomainName != match.DomainName
                        || ksd.IsForestRoot != match.IsForestRoot
                        || !ksd.NodeFilter.Equals(match.NodeFilter)
                        || !ksd.UserFilter.Equals(match.UserFilter)
                        || !ksd.RoleFilter.Equals(match.RoleFilter)
                        || !ksd.TeamFilter.Equals(match.TeamFilter)
                        )
                    {
                        same = false;
                        break;
                    }
                }
            }
            // This loop finds stored domains that are missing from newList, which the first loop
            // cannot see. It runs even after an earlier mismatch but cannot change a false result.
            foreach (var ksd in this.Domains)
            {
                var match = newList.Where(d => d.DomainName == ksd.DomainName).FirstOrDefault();
                if (match == null)
                {
                    same = false;
                    break;
                }
            }

            return same;
        }

        /// <summary>
        /// Domain and attribute lists must match element by element, in the same order, using
        /// KSDomain and LdapAttribute equality. IsOpenLDAP is not compared, and a null string on
        /// this instance makes the call throw.
        /// </summary>
        public bool Equals(ServiceSettings other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return this.Debug.Equals(other.Debug) &&
                this.PollingInterval.Equals(other.PollingInterval) &&
                this.LDAPHost.Equals(other.LDAPHost) &&
                this.LDAPPort.Equals(other.LDAPPort) &&
                this.LDAPUser.Equals(other.LDAPUser) &&
                this.LDAPPass.Equals(other.LDAPPass) &&
                this.LDAPSSL.Equals(other.LDAPSSL) &&
                this.CertificateIssueLevel.Equals(other.CertificateIssueLevel) &&
                this.AdminGroup.Equals(other.AdminGroup) &&
                this.ExportForest.Equals(other.ExportForest) &&
                this.UseGC.Equals(other.UseGC) &&
                this.Domains.SequenceEqual(other.Domains) &&
                this.ADAttributes.SequenceEqual(other.ADAttributes) &&
                this.ServiceIPAddress.Equals(other.ServiceIPAddress) &&
                this.LocalIPAddress.Equals(other.LocalIPAddress)
                ;
        }
    }
}
