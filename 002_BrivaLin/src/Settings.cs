/*
 * Static helpers for the bridge: the shared data folder, standard LDAP and global catalog ports,
 * and parsing of proxy authentication scheme names. They also convert KeeperAdminLoginInfo to and
 * from an in-memory IConfigurationStorage. ToAdminLoginInfo reads back the server, device and user
 * entries that ToConfigurationStorage writes, starting from the last login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivaLin.Api;
using KeeperSecurity.Configuration;

namespace BrivaLin {
    public static class Settings
    {
        public static readonly string BridgeDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evdavan Enterprise Bridge");
        
        /// <summary>
        /// Standard ports: 636 for LDAP over SSL, 389 for LDAP, 3269 for global catalog over SSL
        /// and 3268 for global catalog.
        /// </summary>
        public static readonly UInt16 LdapsPort = 636;
        public static readonly UInt16 LdapPort = 389;
        public static readonly UInt16 GcsPort = 3269;
        public static readonly UInt16 GcPort = 3268;

        /// <summary>
        /// If the folder exists but is a reparse point, such as a junction or symbolic link, it is
        /// deleted and created again as a real directory. Files then land in the data folder
        /// itself, not wherever a link pointed.
        /// </summary>
        public static void EnsureDataFolderExists() {
            if (Directory.Exists(BridgeDataFolder)) 
            {
                if (new DirectoryInfo(BridgeDataFolder).Attributes.HasFlag(FileAttributes.ReparsePoint)) {
                    Directory.Delete(BridgeDataFolder, true);
                }
            }
            if (!Directory.Exists(BridgeDataFolder))
            {
                Directory.CreateDirectory(BridgeDataFolder);
            }
        }

        public const string ResetSettingsFileName = @"settings.reset";

        /// <summary>
        /// Builds one configuration in which the last login, server, device and user entries all
        /// refer to info's user name, server and device token.
        /// </summary>
        public static IConfigurationStorage ToConfigurationStorage(this KeeperAdminLoginInfo info)
        {
            IConfigurationStorage storage = new InMemoryConfigurationStorage();
            IKeeperConfiguration configuration = new KeeperConfiguration
            {
                LastLogin = info.UserName,
                LastServer = info.KeeperServer
            };
            var server = new ServerConfiguration(info.KeeperServer)
            {
                ServerKeyId = info.ServerKeyId
            };
            configuration.Servers.Put(server);
            var device = new DeviceConfiguration(info.DeviceToken)
            {
                DeviceKey = info.DevicePrivateKey
            };

            var serverInfo = new DeviceServerConfiguration(info.KeeperServer)
            {
                CloneCode = info.ResumptionCode
            };
            device.ServerInfo.Put(serverInfo);
            configuration.Devices.Put(device);
            var userConfiguration = new UserConfiguration(info.UserName)
            {
                Server = info.KeeperServer,
                LastDevice = new UserDeviceConfiguration(info.DeviceToken)
            };
            
            configuration.Users.Put(userConfiguration);

            storage.Put(configuration);
            return storage;
        }

        public static KeeperAdminLoginInfo ToAdminLoginInfo(this IConfigurationStorage storage)
        {
            // The user is looked up by LastLogin. Its Server, or LastServer when that is empty,
            // selects both the device's server info and the server entry. Without a user or last
            // device, only UserName is filled.
            var configuration = storage.Get();
            var info = new KeeperAdminLoginInfo
            {
                UserName = configuration.LastLogin
            };
            var user = configuration.Users.Get(configuration.LastLogin);
            var server = user?.Server;
            if (string.IsNullOrEmpty(server))
            {
                server = configuration.LastServer;
            }

            if (user?.LastDevice != null)
            {
                var device = configuration.Devices.Get(user.LastDevice.DeviceToken);
                if (device != null)
                {
                    info.DeviceToken = device.DeviceToken;
                    info.DevicePrivateKey = device.DeviceKey;
                    var serverInfo = device.ServerInfo.Get(server);
                    if (serverInfo != null)
                    {
                        info.ResumptionCode = serverInfo.CloneCode;
                    }
                }

                // Server and key id are read only inside the last-device branch, so storage with
                // no device link leaves KeeperServer null.
                var serverConf = configuration.Servers.Get(server);
                if (serverConf != null)
                {
                    info.KeeperServer = serverConf.Server;
                    info.ServerKeyId = serverConf.ServerKeyId;
                }
            }
            return info;
        }

        /// <summary>
        /// Takes the text before the first space as a comma-separated list of schemes. For example,
        /// "Negotiate,NTLM realm=x" gives Negotiate and NTLM. Null, empty or space-free input, or
        /// input starting with a space, gives Basic.
        /// </summary>
        public static IEnumerable<string> ParseProxyAuthentication(string authentication)
        {
            if(!string.IsNullOrEmpty(authentication)) {
                var ix = authentication.IndexOf(' ');
                if (ix > 0) {
                    var name = authentication.Substring(0, ix).Trim();
                    if (!string.IsNullOrEmpty(name)) {
                        return name.Split(',').Select(x => x.Trim());
                    }
                }
            }
            return new [] { "Basic" };
        }
    }
}
