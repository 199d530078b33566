/*
 * Serializable login state for the admin account. Settings converts it to and from an in-memory
 * configuration storage. ResumptionCode is stored there as the device's clone code for
 * KeeperServer.
 */
using System.Runtime.Serialization;

namespace BrivaLin
{
    [DataContract]
    public class KeeperAdminLoginInfo
    {
        [DataMember] public string UserName;
        [DataMember] public string KeeperServer;
        [DataMember] public int ServerKeyId;
        [DataMember] public string DeviceToken;
        [DataMember] public byte[] DevicePrivateKey;
        [DataMember] public string ResumptionCode;
        [DataMember] public int McEnterpriseId;
    }
}
