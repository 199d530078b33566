/*
 * Editable domain settings built by ServiceSettings. Each filter property returns its stored value
 * when that value is non-empty. Otherwise it returns a default, chosen by whether the instance was
 * constructed for OpenLDAP or for Active Directory. Equals compares these effective filters, so a
 * blank filter equals an explicit copy of the matching default.
 */
using System;
using BrivaLin.Service;

namespace BrivaLin
{
    public class KSDomain : IDomainSettings, IEquatable<KSDomain>
    {
        /// <summary>
        /// The team and role defaults are empty for both directory kinds, so a blank team or role
        /// filter stays blank in effect.
        /// </summary>
        public const string DefaultAdTeamFilter = "";

        public const string DefaultAdRoleFilter = "";

        public const string DefaultAdUserFilter = "(&\r\n    (objectclass=user)\r\n    (objectCategory=Person)\r\n)";

        /// <summary>
        /// The Active Directory node default matches organizational units except the one named
        /// Domain Controllers.
        /// </summary>
        public const string DefaultAdNodeFilter = "(&\r\n    (objectclass=organizationalunit)\r\n    (!name=Domain Controllers)\r\n)";
        public const string DefaultLdapTeamFilter = "";
        public const string DefaultLdapRoleFilter = "";
        /// <summary>
        /// The OpenLDAP defaults match on the inetOrgPerson and organizationalUnit object classes
        /// instead of the AD user, person and unit filters.
        /// </summary>
        public const string DefaultLdapUserFilter = "(&\r\n    (objectclass=inetOrgPerson)\r\n)";

        public const string DefaultLdapNodeFilter = "(&\r\n    (objectclass=organizationalUnit)\r\n)";
        
        public KSDomain(bool isOpenLdap)
        {
            this.IsOpenLdap = isOpenLdap;
            this.DomainGuid = string.Empty;
            this.DNPath = string.Empty;
            this.DomainName = string.Empty;
            this.IsForestRoot = false;
            this.TopLevelNode = string.Empty;
        }

        /// <summary>
        /// The first constructor runs first; then other's values overwrite its empty strings, so
        /// null values from other stay null. Filters go through the setters. An empty filter from
        /// other therefore falls back to the defaults for isOpenLdap, not to other's own mode.
        /// </summary>
        public KSDomain(bool isOpenLdap, IDomainSettings other)
            : this(isOpenLdap)
        {
            this.DomainGuid = other.DomainGuid;
            this.DNPath = other.DNPath;
            this.DomainName = other.DomainName;
            this.IsForestRoot = other.IsForestRoot;
            this.TopLevelNode = other.TopLevelNode;

            this.NodeFilter = other.NodeFilter;
            this.UserFilter = other.UserFilter;
            this.RoleFilter = other.RoleFilter;
            this.TeamFilter = other.TeamFilter;
        }
        /// <summary>
        /// is distinguished name of domain
        /// </summary>
        /// <example>dc=domain,dc=example,dc=com</example>
        public string DNPath { get; set; }
        /// <summary>
        /// Is domain guid from Microsoft AD
        /// </summary>
        public string DomainGuid { get; set; }
        /// <summary>
        /// Is domain name from Microsoft AD
        /// </summary>
        /// <example>domain.example.com</example>
        public string DomainName { get; set; }
        public bool IsForestRoot { get; set; }
        /// <summary>
        /// is Evdavan node name, where LDAP objects will be created
        /// </summary>
        public string TopLevelNode { get; set; }

        private string _nodeFilter;
        public string NodeFilter {
            get
            {
                // Example: with _nodeFilter null and IsOpenLdap false, this getter returns the AD
                // unit filter. After setting "" it still does, because an empty value counts as
                // unset.
                if (!string.IsNullOrEmpty(_nodeFilter)) return _nodeFilter;
                if (!IsOpenLdap) return DefaultAdNodeFilter;
                return DefaultLdapNodeFilter;
            }
            set { _nodeFilter = value; }
        }

        private string _userFilter;
        public string UserFilter {
            get
            {
                if (!string.IsNullOrEmpty(_userFilter)) return _userFilter;
                if (!IsOpenLdap) return DefaultAdUserFilter;
                return DefaultLdapUserFilter;
            }
            set { _userFilter = value; }
        }

        private string _roleFilter;
        public string RoleFilter {
            get
            {
                if (!string.IsNullOrEmpty(_roleFilter)) return _roleFilter;
                if (!IsOpenLdap) return DefaultAdRoleFilter;
                return DefaultLdapRoleFilter;
            }
            set { _roleFilter = value; }
        }

        private string _teamFilter;
        public string TeamFilter {
            get
            {
                if (!string.IsNullOrEmpty(_teamFilter)) return _teamFilter;
                if (!IsOpenLdap) return DefaultAdTeamFilter;
                return DefaultLdapTeamFilter;
            }
            set { _teamFilter = value; }
        }

        public bool IsOpenLdap { get; }

        /// <summary>
        /// DNPath and IsOpenLdap are not compared. A null DomainName, DomainGuid or TopLevelNode on
        /// this instance makes the call throw.
        /// </summary>
        public bool Equals(KSDomain other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return DomainName.Equals(other.DomainName) && 
                   DomainGuid.Equals(other.DomainGuid) && 
                   IsForestRoot.Equals(other.IsForestRoot) && 
                   TopLevelNode.Equals(other.TopLevelNode) && 
                   NodeFilter.Equals(other.NodeFilter) && 
                   RoleFilter.Equals(other.RoleFilter) && 
                   UserFilter.Equals(other.UserFilter) && 
                   TeamFilter.Equals(other.TeamFilter);
        }
    }
}
