/*
 * Serializable data-contract copy of one domain's settings. The copy constructor takes every
 * IDomainSettings member from another instance. This lets EnterpriseSettings snapshot domains from
 * any implementation, such as KSDomain, in a form the DataContract serializer can write.
 */
using System.Runtime.Serialization;
using BrivaLin.Service;

namespace BrivaLin
{
    [DataContract]
    public class DomainSettings : IDomainSettings
    {
        public DomainSettings()
        {
        }

        /// <summary>
        /// Values are copied as the other object's getters return them. Copied from a KSDomain, an
        /// empty filter is stored as the full AD or OpenLDAP default filter text, not as empty.
        /// </summary>
        public DomainSettings(IDomainSettings other)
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

        [DataMember]
        public string DomainGuid { get; set; }

        [DataMember]
        public string DNPath { get; set; }

        [DataMember]
        public string DomainName { get; set; }

        [DataMember]
        public bool IsForestRoot { get; set; }

        [DataMember]
        public string TopLevelNode { get; set; }

        [DataMember]
        public string NodeFilter { get; set; }

        [DataMember]
        public string UserFilter { get; set; }

        [DataMember]
        public string RoleFilter { get; set; }

        [DataMember]
        public string TeamFilter { get; set; }
    }
}
