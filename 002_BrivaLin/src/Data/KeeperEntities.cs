/*
 * Data-contract models for directory roles, teams and users, and for links between a role and the
 * nodes it manages. Each entity keeps its directory identity (ADGUID, DNPath, ParentGUID) next to
 * the KSID, TeamID and ParentKSID identifiers. Only properties marked DataMember take part in
 * data-contract serialization, under the snake_case names given. Constructors set numeric IDs to
 * -1 and strings to empty, so an unset ID reads -1 rather than 0. KSUser works out a display name
 * from its name fields and updates IsDisabled whenever Lock is assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BrivaLin.Data
{
    /// <summary>
    /// Serialized as role_id, managed_node_id and cascade_node_management. EmitDefaultValue false
    /// drops only CLR defaults, so the -1 IDs set by the constructor are still written, while a
    /// false Cascade is omitted.
    /// </summary>
    [DataContract]
    public class KSManagedNodes
    {
        public KSManagedNodes()
        {
            RoleKSID = -1;
            NodeKSID = -1;
            Cascade = false;
        }

        [DataMember(Name = "role_id", EmitDefaultValue = false)]
        public long RoleKSID { get; set; }

        [DataMember(Name = "managed_node_id", EmitDefaultValue = false)]
        public long NodeKSID { get; set; }

        [DataMember(Name = "cascade_node_management", EmitDefaultValue = false)]
        public bool Cascade { get; set; }

    }

    /// <summary>
    /// Only KSID, ParentKSID and EncryptedData are DataMembers; ADGUID, Name, DNPath, ParentGUID
    /// and Members are left out of data-contract serialization.
    /// </summary>
    [DataContract]
    public class KSRole : IKSEntityParent, IDisplayName, IEncryptedData, IKSMembers, IKSEntity
    {
        public KSRole()
        {
            ADGUID = string.Empty;
            KSID = -1;
            Name = string.Empty;
            DNPath = string.Empty;
            ParentKSID = -1;
            ParentGUID = string.Empty;            
            EncryptedData = string.Empty;
        }

        
        public string ADGUID { get; set; }

        [DataMember(Name = "role_id", EmitDefaultValue = false)]
        public long KSID { get; set; }

        /// <summary>
        /// Explicit implementation: reading or writing DisplayName through IDisplayName reads or
        /// writes Name, so both views always hold the same value.
        /// </summary>
        string IDisplayName.DisplayName { get { return this.Name; } set { this.Name = value; } }
        public string Name { get; set; }

        public string DNPath { get; set; }

         [DataMember(Name = "node_id", EmitDefaultValue = false)]
        public long ParentKSID { get; set; }
        public string ParentGUID { get; set; }

        [DataMember(Name = "encrypted_data", EmitDefaultValue = false)]
        public string EncryptedData { get; set; }

        /// <summary>
        /// The constructor does not set this, so it is null until assigned, and the IKSMembers view
        /// returns this same reference, null included.
        /// </summary>
        public List<string> Members { get; set; }
        IList<string> IKSMembers.Members => this.Members;
    }

    /// <summary>
    /// No property carries DataMember, so a data-contract serializer writes none of them. Unlike
    /// KSRole, the identifier is a string TeamID, and Members again starts null.
    /// </summary>
    [DataContract]
    public class KSTeam : IKSEntity, IKSEntityParent, IDisplayName, IEncryptedData, IKSMembers
    {
        public KSTeam()
        {
            ADGUID = string.Empty;
            TeamID = string.Empty;
            Name = string.Empty;
            DNPath = string.Empty;
            ParentKSID = -1;
            ParentGUID = string.Empty;            
            EncryptedData = string.Empty;
        }


        public string ADGUID { get; set; }

        public string TeamID { get; set; }

        string IDisplayName.DisplayName { get { return this.Name; } set { this.Name = value; } }
        public string Name { get; set; }

        public string DNPath { get; set; }

        public long ParentKSID { get; set; }
        public string ParentGUID { get; set; }

        public bool Queued { get; set; }


        public string EncryptedData { get; set; }

        public List<string> Members { get; set; }
        IList<string> IKSMembers.Members => this.Members;
    }

    [DataContract]
    public class KSUser : IKSEntity, IKSEntityParent, IDisplayName, IEncryptedData
    {       
        /// <summary>
        /// Created once per instance and get-only. The default HashSet comparer drops duplicates
        /// and is case-sensitive, so adding "A" and "a" keeps both.
        /// </summary>
        public ISet<string> MemberOfRole { get; } = new HashSet<string>();
        public ISet<string> MemberOfTeam { get; } = new HashSet<string>();

        public KSUser()
        {
            KSID = -1;
            ADGUID = string.Empty;
            Email = string.Empty;
            SamAcctName = string.Empty;
            Firstname = string.Empty;
            Lastname = string.Empty;            
            IsDisabled = false;
            DNPath = string.Empty;
            Status = string.Empty;
            ParentGUID = string.Empty;
            ParentKSID = -1;
            EncryptedData = string.Empty;
        }

        [DataMember(Name = "enterprise_user_id", EmitDefaultValue = false)]
        public long KSID { get; set; }
        public string ADGUID { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        /// <summary>
        /// The serialized username field is bound to Email.
        /// </summary>
        [DataMember(Name = "username", EmitDefaultValue = false)]
        public string Email { get; set; }
        public string SamAcctName { get; set; }

        public string Firstname { get; set; }
        public string Lastname { get; set; }

        private string _displayName;

        /// <summary>
        /// Resolution order is an explicitly set non-empty value, then first and last name joined
        /// by one space ("Ana" and "Lee" give "Ana Lee", "" and "Lee" give "Lee"), then
        /// SamAcctName, then Email, which may itself be empty. Assigning null or "" restores the
        /// fallback chain.
        /// </summary>
        public string DisplayName 
        { 
            get
            {
                if (!string.IsNullOrEmpty(_displayName))
                {
                    return _displayName;
                }
                if (!string.IsNullOrEmpty(Firstname) || !string.IsNullOrEmpty(Lastname))
                {
                   string displayName = Firstname ?? "";
                    if (!string.IsNullOrEmpty(Lastname))
                    {
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            displayName += " ";
                        }
                        displayName += Lastname;
                    }
                    return displayName;
                }

                if (!string.IsNullOrEmpty(SamAcctName))
                {
                    return SamAcctName;
                }

                return Email;
            }
            set
            {
                _displayName=value;
            }
        }

        public string DNPath { get; set; }

        [DataMember(Name = "node_id", EmitDefaultValue = false)]
        public long ParentKSID { get; set; }
        public string ParentGUID { get; set; }

        /// <summary>
        /// 0 for unlocked user, 1 for locked user and 2 for a user with an expired password. 
        /// </summary>
        private int _lock;

        /// <summary>
        /// The setter stores the raw code and then updates IsDisabled: 0 clears it, 1 and 2 set it,
        /// and any other value leaves it unchanged. Writing IsDisabled afterwards overrides this. A
        /// Lock of 0 is not emitted, being the default.
        /// </summary>
        [DataMember(Name = "lock", EmitDefaultValue = false)]
        public int Lock
        {
            get => _lock;
            set
            {
                _lock = value;

                switch (_lock)
                {
                    //Unlocked
                    case 0:
                        this.IsDisabled = false;
                        break;
                    //Locked
                    case 1:
                    //ExpiredPassword
                    case 2:
                        this.IsDisabled = true;                        
                        break;
                }
            }
        }

        /// <summary>
        /// Represents a value that indicates whether a user's account must be disabled. 
        /// </summary>
        public bool IsDisabled { get; set; }

        [DataMember(Name = "encrypted_data", EmitDefaultValue = false)]
        public string EncryptedData { get; set; }
    }

    
}
