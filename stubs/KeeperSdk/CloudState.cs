// Stand-in for the vendor's cloud: the enterprise state that the in-process server (CloudServer) works on.
// It is kept in one JSON file, shared by every process on this machine: the path comes from the
// environment variable KEEPER_CLOUD_STATE (default: cloud-state.json in the bridge data folder),
// and its first contents come from cloud-seed.json next to this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace KeeperSecurity.Authentication
{
    [DataContract]
    internal class CloudEnterprise
    {
        [DataMember(Name = "id")] public int Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "seats")] public int Seats;
        [DataMember(Name = "parent_id")] public int ParentId;
        [DataMember(Name = "product_id")] public string ProductId;
        [DataMember(Name = "expired")] public bool Expired;
        [DataMember(Name = "tree_key")] public string TreeKey;
        [DataMember(Name = "next_id")] public long NextId;
    }

    [DataContract]
    internal class CloudAccount
    {
        [DataMember(Name = "username")] public string Username;
        [DataMember(Name = "password")] public string Password;
        [DataMember(Name = "enterprise_id")] public int EnterpriseId;
        [DataMember(Name = "is_admin")] public bool IsAdmin;
        [DataMember(Name = "data_key")] public string DataKey;
        [DataMember(Name = "rsa_private")] public string RsaPrivate;
        [DataMember(Name = "rsa_public")] public string RsaPublic;
        [DataMember(Name = "ec_private")] public string EcPrivate;
        [DataMember(Name = "ec_public")] public string EcPublic;
    }

    [DataContract]
    internal class CloudDevice
    {
        [DataMember(Name = "token")] public string Token;
        [DataMember(Name = "username")] public string Username;
        [DataMember(Name = "clone_code")] public string CloneCode;
        [DataMember(Name = "data_key_present")] public bool DataKeyPresent;
        [DataMember(Name = "session_parameters")] public Dictionary<string, string> SessionParameters;
    }

    [DataContract]
    internal class CloudNode
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "enterprise_id")] public int EnterpriseId;
        [DataMember(Name = "parent_id")] public long ParentId;
        [DataMember(Name = "bridge_id")] public long BridgeId;
        [DataMember(Name = "name", EmitDefaultValue = false)] public string Name;
        [DataMember(Name = "encrypted_data")] public string EncryptedData;
    }

    [DataContract]
    internal class CloudBridge
    {
        [DataMember(Name = "bridge_id")] public long BridgeId;
        [DataMember(Name = "node_id")] public long NodeId;
        [DataMember(Name = "verification_code")] public string VerificationCode;
        [DataMember(Name = "transmission_key")] public string TransmissionKey;
    }

    [DataContract]
    internal class CloudUser
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "enterprise_id")] public int EnterpriseId;
        [DataMember(Name = "node_id")] public long NodeId;
        [DataMember(Name = "email")] public string Email;
        [DataMember(Name = "status")] public string Status;
        [DataMember(Name = "lock")] public int Lock;
        [DataMember(Name = "encrypted_data")] public string EncryptedData;
        [DataMember(Name = "key_type")] public string KeyType;
    }

    [DataContract]
    internal class CloudRole
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "enterprise_id")] public int EnterpriseId;
        [DataMember(Name = "node_id")] public long NodeId;
        [DataMember(Name = "encrypted_data")] public string EncryptedData;
        [DataMember(Name = "new_user_inherit")] public bool NewUserInherit;
        [DataMember(Name = "visible_below")] public bool VisibleBelow;
    }

    [DataContract]
    internal class CloudTeam
    {
        [DataMember(Name = "uid")] public string Uid;
        [DataMember(Name = "enterprise_id")] public int EnterpriseId;
        [DataMember(Name = "node_id")] public long NodeId;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "restrict_edit")] public bool RestrictEdit;
        [DataMember(Name = "restrict_share")] public bool RestrictShare;
        [DataMember(Name = "restrict_view")] public bool RestrictView;
        /// The team key encrypted with the enterprise tree key (AES v2), as the client sends it.
        [DataMember(Name = "encrypted_team_key")] public string EncryptedTeamKey;
        [DataMember(Name = "queued")] public bool Queued;
        [DataMember(Name = "encrypted_data")] public string EncryptedData;
    }

    [DataContract]
    internal class CloudLink
    {
        [DataMember(Name = "owner")] public string Owner;
        [DataMember(Name = "user_id")] public long UserId;
        [DataMember(Name = "kind")] public string Kind;
    }

    [DataContract]
    internal class CloudManagedNode
    {
        [DataMember(Name = "role_id")] public long RoleId;
        [DataMember(Name = "node_id")] public long NodeId;
        [DataMember(Name = "cascade")] public bool Cascade;
    }

    [DataContract]
    internal class CloudState
    {
        [DataMember(Name = "server_key")] public string ServerKey;
        [DataMember(Name = "enterprises")] public List<CloudEnterprise> Enterprises = new List<CloudEnterprise>();
        [DataMember(Name = "accounts")] public List<CloudAccount> Accounts = new List<CloudAccount>();
        [DataMember(Name = "devices")] public List<CloudDevice> Devices = new List<CloudDevice>();
        [DataMember(Name = "nodes")] public List<CloudNode> Nodes = new List<CloudNode>();
        [DataMember(Name = "bridges")] public List<CloudBridge> Bridges = new List<CloudBridge>();
        [DataMember(Name = "users")] public List<CloudUser> Users = new List<CloudUser>();
        [DataMember(Name = "roles")] public List<CloudRole> Roles = new List<CloudRole>();
        [DataMember(Name = "managed_nodes")] public List<CloudManagedNode> ManagedNodes = new List<CloudManagedNode>();
        [DataMember(Name = "teams")] public List<CloudTeam> Teams = new List<CloudTeam>();
        /// Role users (kind "role"), team users ("team"), queued team users ("queued"), aliases ("alias", owner = alias).
        [DataMember(Name = "links")] public List<CloudLink> Links = new List<CloudLink>();

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Enterprises = Enterprises ?? new List<CloudEnterprise>();
            Accounts = Accounts ?? new List<CloudAccount>();
            Devices = Devices ?? new List<CloudDevice>();
            Nodes = Nodes ?? new List<CloudNode>();
            Bridges = Bridges ?? new List<CloudBridge>();
            Users = Users ?? new List<CloudUser>();
            Roles = Roles ?? new List<CloudRole>();
            ManagedNodes = ManagedNodes ?? new List<CloudManagedNode>();
            Teams = Teams ?? new List<CloudTeam>();
            Links = Links ?? new List<CloudLink>();
        }

        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(CloudState));

        public static string FilePath =>
            Environment.GetEnvironmentVariable("KEEPER_CLOUD_STATE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evdavan Enterprise Bridge", "cloud-state.json");

        /// Runs an action on the state under an exclusive lock of the state file, and saves the state after it.
        public static T Update<T>(Func<CloudState, T> action)
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            for (var attempt = 0; ; attempt++)
            {
                FileStream fs;
                try
                {
                    fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(50);
                    continue;
                }
                using (fs)
                {
                    CloudState state;
                    if (fs.Length > 0)
                    {
                        state = (CloudState)Serializer.ReadObject(fs);
                    }
                    else
                    {
                        var seed = Path.Combine(Path.GetDirectoryName(typeof(CloudState).Assembly.Location), "cloud-seed.json");
                        using (var seedStream = File.OpenRead(seed))
                            state = (CloudState)Serializer.ReadObject(seedStream);
                    }
                    var result = action(state);
                    fs.SetLength(0);
                    Serializer.WriteObject(fs, state);
                    return result;
                }
            }
        }
    }
}
