/*
 * Declares the duplex WCF contract between the bridge service and its console, along with shared
 * enums. IKeeperService extends IKeeperServiceV1 with key-exchange operations. Both name
 * IKeeperServiceCallback, so the service can push messages back over the same channel.
 */
using System;
using System.ServiceModel;

namespace BrivaLin
{
    /// <summary>
    /// The values are single bits, so several errors combine: AD login plus Keeper offline is 0x01
    /// | 0x08 = 9.
    /// </summary>
    [Flags]
    public enum ServiceErrorType
    {
        NONE = 0,
        ADLOGIN = 0x01,
        /// <summary>
        /// The 0x02 bit keeps its slot so the other bits stay unchanged.
        /// </summary>
        _Unused_KEEPERLOGIN = 0x02,
        ADOFFLINE = 0x04,
        KEEPEROFFLINE = 0x08,
        NoError = NONE,
        ADUnauthorized = ADLOGIN,
        ADOffline = ADOFFLINE,
        KeeperOffline = KEEPEROFFLINE,
        Login = ADLOGIN,
        Directory = ADOFFLINE,
        Keeper = KEEPEROFFLINE,
    }

    public enum SuppressSslCertificate
    {
        /// <summary>
        /// The values are spaced as increasing levels, with 0 meaning no suppression.
        /// </summary>
        None = 0,
        RevocationList = 10,
        All = 100,
    }

    /// <summary>
    /// Explicit values keep the numbers stable between the service and the console.
    /// </summary>
    public enum NotificationTypes
    {
        team = 0,
        upgrade = 1,
        general = 2,
        license = 3,
        NewUserImport = 4,
        team_approval = team,
        APPROVAL = team,
        PotentialTeamImport = team,
        Upgrade = upgrade,
        UpgradeAvailable = upgrade,
        General = general,
        Success = general,
        License = license,
    }

    [ServiceContract(CallbackContract = typeof(IKeeperServiceCallback))]
    public interface IKeeperService : IKeeperServiceV1
    {
        [OperationContract]
        string GetPublicKey();

        /// <summary>
        /// Returns bool so the caller learns whether the submitted key was accepted.
        /// </summary>
        [OperationContract]
        bool SetSessionKey(string encryptedKey);

        [OperationContract]
        byte[] GetConfigKey();
    }

    [ServiceContract(CallbackContract = typeof(IKeeperServiceCallback))]
    public interface IKeeperServiceV1
    {
        [OperationContract]
        void OpenSession();

        [OperationContract]
        void CloseSession();

        /// <summary>
        /// The port travels as a string. sslCertErrors is a plain int, not a typed enum.
        /// </summary>
        [OperationContract]
        bool Login(string user, string pass, string LdapServer, string LdapPort, bool ssl, bool useGC, int sslCertErrors);

        [OperationContract]
        void Logoff();

        [OperationContract]
        EnterpriseSettings GetEnterpriseSettings();

        [OperationContract]
        void SetEnterpriseSettings(EnterpriseSettings settings);

        [OperationContract]
        void RequestTeamInfo();

        [OperationContract]
        void RequestPollingStatus();

        [OperationContract]
        void SetBridgeSettings(EntBridgeSettings settings);

        [OperationContract]
        void RunCycle(bool zeroOverride);

        [OperationContract]
        EntBridgeSettings GetBridgeSettings();

        [OperationContract]
        void SetAdminCredential(KeeperAdminLoginInfo adminLoginInfo);

        [OperationContract]
        void SetProxyCredentials(string proxyEndpoint, string proxyUsername, string proxyPassword);

        [OperationContract]
        void DeleteProxyCredentials();

        [OperationContract]
        ServiceErrorType GetStatus();

        [OperationContract]
        int GetKeeperUserCount();
    }
}
