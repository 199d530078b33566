// Stand-in for the vendor SDK's configuration model (KeeperSecurity.Configuration): users, servers
// and devices kept in memory or in a JSON file, whose content can be protected by a named protector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using KeeperSecurity.Utils;

namespace KeeperSecurity.Configuration
{
    public interface IConfigurationId
    {
        string Id { get; }
    }

    public class ConfigCollection<T> where T : class, IConfigurationId
    {
        private readonly Dictionary<string, T> _items = new Dictionary<string, T>(StringComparer.InvariantCultureIgnoreCase);

        public ConfigCollection(IEnumerable<T> items = null)
        {
            foreach (var item in items ?? Enumerable.Empty<T>())
                Put(item);
        }

        public T Get(string id) => id != null && _items.TryGetValue(id, out var item) ? item : null;
        public void Put(T item) => _items[item.Id] = item;
        public void Delete(string id) => _items.Remove(id ?? "");
        public T[] ToArray() => _items.Values.ToArray();
    }

    [DataContract]
    public class UserDeviceConfiguration
    {
        public UserDeviceConfiguration(string deviceToken)
        {
            DeviceToken = deviceToken;
        }
        [DataMember(Name = "device_token")] public string DeviceToken { get; private set; }
    }

    [DataContract]
    public class UserConfiguration : IConfigurationId
    {
        public UserConfiguration(string username)
        {
            Username = username;
        }
        [DataMember(Name = "user")] public string Username { get; private set; }
        [DataMember(Name = "server")] public string Server { get; set; }
        [DataMember(Name = "last_device")] public UserDeviceConfiguration LastDevice { get; set; }
        string IConfigurationId.Id => Username;
    }

    [DataContract]
    public class ServerConfiguration : IConfigurationId
    {
        public ServerConfiguration(string server)
        {
            Server = server;
        }
        [DataMember(Name = "server")] public string Server { get; private set; }
        [DataMember(Name = "server_key_id")] public int ServerKeyId { get; set; } = 1;
        string IConfigurationId.Id => Server;
    }

    [DataContract]
    public class DeviceServerConfiguration : IConfigurationId
    {
        public DeviceServerConfiguration(string server)
        {
            Server = server;
        }
        [DataMember(Name = "server")] public string Server { get; private set; }
        [DataMember(Name = "clone_code")] public string CloneCode { get; set; }
        string IConfigurationId.Id => Server;
    }

    [DataContract]
    public class DeviceConfiguration : IConfigurationId
    {
        public DeviceConfiguration(string deviceToken)
        {
            DeviceToken = deviceToken;
        }
        [DataMember(Name = "device_token")] public string DeviceToken { get; private set; }
        [DataMember(Name = "private_key")] public byte[] DeviceKey { get; set; }

        private ConfigCollection<DeviceServerConfiguration> _serverInfo;
        public ConfigCollection<DeviceServerConfiguration> ServerInfo => _serverInfo ?? (_serverInfo = new ConfigCollection<DeviceServerConfiguration>());
        [DataMember(Name = "server_info")]
        private DeviceServerConfiguration[] ServerInfoData
        {
            get => ServerInfo.ToArray();
            set => _serverInfo = new ConfigCollection<DeviceServerConfiguration>(value);
        }
        string IConfigurationId.Id => DeviceToken;
    }

    public interface IKeeperConfiguration
    {
        string LastLogin { get; set; }
        string LastServer { get; set; }
        ConfigCollection<UserConfiguration> Users { get; }
        ConfigCollection<ServerConfiguration> Servers { get; }
        ConfigCollection<DeviceConfiguration> Devices { get; }
    }

    [DataContract]
    public class KeeperConfiguration : IKeeperConfiguration
    {
        [DataMember(Name = "last_login")] public string LastLogin { get; set; }
        [DataMember(Name = "last_server")] public string LastServer { get; set; }

        private ConfigCollection<UserConfiguration> _users;
        private ConfigCollection<ServerConfiguration> _servers;
        private ConfigCollection<DeviceConfiguration> _devices;
        public ConfigCollection<UserConfiguration> Users => _users ?? (_users = new ConfigCollection<UserConfiguration>());
        public ConfigCollection<ServerConfiguration> Servers => _servers ?? (_servers = new ConfigCollection<ServerConfiguration>());
        public ConfigCollection<DeviceConfiguration> Devices => _devices ?? (_devices = new ConfigCollection<DeviceConfiguration>());

        [DataMember(Name = "users")]
        private UserConfiguration[] UsersData { get => Users.ToArray(); set => _users = new ConfigCollection<UserConfiguration>(value); }
        [DataMember(Name = "servers")]
        private ServerConfiguration[] ServersData { get => Servers.ToArray(); set => _servers = new ConfigCollection<ServerConfiguration>(value); }
        [DataMember(Name = "devices")]
        private DeviceConfiguration[] DevicesData { get => Devices.ToArray(); set => _devices = new ConfigCollection<DeviceConfiguration>(value); }

        internal static byte[] Serialize(IKeeperConfiguration configuration)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(KeeperConfiguration)).WriteObject(ms, configuration);
                return ms.ToArray();
            }
        }

        internal static KeeperConfiguration Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
                return (KeeperConfiguration)new DataContractJsonSerializer(typeof(KeeperConfiguration)).ReadObject(ms);
        }
    }

    public interface IConfigurationStorage
    {
        IKeeperConfiguration Get();
        void Put(IKeeperConfiguration configuration);
    }

    public class InMemoryConfigurationStorage : IConfigurationStorage
    {
        private byte[] _data;

        public IKeeperConfiguration Get() => _data == null ? new KeeperConfiguration() : KeeperConfiguration.Deserialize(_data);

        public void Put(IKeeperConfiguration configuration) => _data = KeeperConfiguration.Serialize(configuration);
    }

    public interface IConfigurationProtection
    {
        byte[] Protect(byte[] data);
        byte[] Unprotect(byte[] data);
    }

    /// Protects the stored configuration with AES-GCM under the given key.
    public class KeeperEncryptionAesV2Protector : IConfigurationProtection
    {
        private readonly byte[] _key;

        public KeeperEncryptionAesV2Protector(byte[] key)
        {
            _key = key;
        }

        public byte[] Protect(byte[] data) => CryptoUtils.EncryptAesV2(data, _key);
        public byte[] Unprotect(byte[] data) => CryptoUtils.DecryptAesV2(data, _key);
    }

    public class ConfigurationProtectionFactory
    {
        private readonly Dictionary<string, IConfigurationProtection> _protections = new Dictionary<string, IConfigurationProtection>();

        public void RegisterProtection(string name, IConfigurationProtection protection) => _protections[name] = protection;

        public IConfigurationProtection Resolve(string name) =>
            _protections.TryGetValue(name, out var p) ? p : throw new InvalidOperationException($"Configuration protection \"{name}\" is not registered");
    }

    /// A JSON file; with a SecurityAlgorithm set, the file holds the configuration encrypted by that protection.
    public class JsonConfigurationStorage : IConfigurationStorage
    {
        private const string ProtectedPrefix = "protected:";
        private readonly string _filePath;

        public JsonConfigurationStorage(string filePath)
        {
            _filePath = filePath;
        }

        public ConfigurationProtectionFactory ConfigurationProtection { get; set; }
        public string SecurityAlgorithm { get; set; }

        public IKeeperConfiguration Get()
        {
            if (!File.Exists(_filePath))
                return new KeeperConfiguration();
            var text = File.ReadAllText(_filePath).Trim();
            if (!text.StartsWith(ProtectedPrefix))
                return KeeperConfiguration.Deserialize(Encoding.UTF8.GetBytes(text));
            var parts = text.Substring(ProtectedPrefix.Length).Split(':');
            var protection = (ConfigurationProtection ?? new ConfigurationProtectionFactory()).Resolve(parts[0]);
            return KeeperConfiguration.Deserialize(protection.Unprotect(CryptoUtils.Base64UrlDecode(parts[1])));
        }

        public void Put(IKeeperConfiguration configuration)
        {
            var data = KeeperConfiguration.Serialize(configuration);
            var text = string.IsNullOrEmpty(SecurityAlgorithm)
                ? Encoding.UTF8.GetString(data)
                : ProtectedPrefix + SecurityAlgorithm + ":" + ConfigurationProtection.Resolve(SecurityAlgorithm).Protect(data).Base64UrlEncode();
            File.WriteAllText(_filePath, text);
        }
    }
}
