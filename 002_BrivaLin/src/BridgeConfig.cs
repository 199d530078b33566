/*
 * Reads optional bridge settings from config.json in the shared bridge data folder.
 * GetBridgeConfig returns null when the file is absent. ServiceSettings takes its admin_group
 * value to replace the default admin group.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using BrivaLin.Api;

namespace BrivaLin
{
    [DataContract]
    public class BridgeConfig
    {
        private static readonly string EvdavanConfigFile = "config.json";    

        [DataMember(Name = "environment")]
        public string Environment { get; set; }

        [DataMember(Name = "admin_group")]
        public string EvdavanAdminGroup { get; set; }

        [DataMember(Name = "debug")]
        public bool? Debug { get; set; }

        public static BridgeConfig GetBridgeConfig()
        {
            var filePath = Path.Combine(Settings.BridgeDataFolder, EvdavanConfigFile);
            if (File.Exists(filePath)) {
                var data= File.ReadAllText(filePath);
                // The text is turned back into UTF-8 bytes because the JSON parser here takes a
                // byte array, not a string.
                return Encoding.UTF8.GetBytes(data).ParseKeeperJsonData<BridgeConfig>();
            }
            return null;
        }
    }
}
