/*
 * Holds one directory container in a tree: its name, DN, GUID, numeric IDs, sort position, child
 * nodes, users and roles. Only KSID, ParentKSID and EncryptedData carry DataMember, under node_id,
 * parent_id and encrypted_data, so a DataContract serializer writes just those three. Because
 * EmitDefaultValue is false, a zero ID or null data is omitted, but the -1 both constructors set
 * is written.
 */
using Keeper.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BrivaLin.Data
{
    [DataContract]
    public class TreeNode : IKSEntity, IKSEntityParent, IDisplayName, IEncryptedData
    {
        /// <summary>
        /// Both constructors set the IDs to -1, the strings to empty and the Users and Roles lists
        /// to empty lists, but leave Children null.
        /// </summary>
        public TreeNode()
        {
            this.Name = string.Empty;
            this.DNPath = string.Empty;
            this.ADGUID = string.Empty;
            this.KSID = -1;
            this.ParentKSID = -1;
            this.ParentGUID = string.Empty;
            this.SortIndex = 0;
            this.EncryptedData = string.Empty;

            this.Roles = new List<KSRole>();
            this.Users = new List<KSUser>();
        }

        public TreeNode(string name, string objectClass, string dnpath, string adguid, long ksid, int sort)
        {
            this.Name = name;
            this.DNPath = dnpath;
            this.ADGUID = adguid;
            this.KSID = ksid;
            this.ParentKSID = -1;
            this.ParentGUID = string.Empty;
            this.SortIndex = sort;
            this.EncryptedData = string.Empty;

            this.Roles = new List<KSRole>();
            this.Users = new List<KSUser>();
        }

        /// <summary>
        /// Explicit implementation: DisplayName is reachable only through IDisplayName, and it
        /// reads and writes Name.
        /// </summary>
        string IDisplayName.DisplayName
        {
            get => this.Name;
            set => this.Name = value;
        }

        public string Name { get; set; }
        public string DNPath { get; set; }
        public string ADGUID { get; set; }
        public string ParentGUID { get; set; }

        [DataMember(Name = "node_id", EmitDefaultValue = false)]
        public long KSID { get; set; }

        [DataMember(Name = "parent_id", EmitDefaultValue = false)]
        public long ParentKSID { get; set; }

        public int SortIndex { get; set; }

        public List<TreeNode> Children { get; set; }
        public List<KSUser> Users { get; set; }
        public List<KSRole> Roles { get; set; }

        [DataMember(Name = "encrypted_data", EmitDefaultValue = false)]
        public string EncryptedData { get; set; }
    }
}
