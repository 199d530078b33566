/*
 * Defines the client side of a duplex WCF service contract and a proxy class that implements it by
 * forwarding every call to the channel from DuplexClientBase. Each of the 19 operations has a
 * blocking method and a Task-returning one that share one Action and ReplyAction, so the service
 * sees a single operation whichever form is called. A KeeperServiceClient is built from an
 * InstanceContext holding the callback object plus endpoint configuration or an explicit binding
 * and address. Sixteen operations use actions under the IKeeperServiceV1 path, while GetPublicKey,
 * SetSessionKey and GetConfigKey use IKeeperService.
 */
namespace GarleRio.ZenviFenReference {
    /// <summary>
    /// ServiceContract binds this interface to the configuration name
    /// ZenviFenReference.IKeeperService and declares IKeeperServiceCallback as its callback
    /// contract, which makes the contract duplex. Any client of it must supply a callback instance,
    /// as every KeeperServiceClient constructor does.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="ZenviFenReference.IKeeperService", CallbackContract=typeof(IKeeperServiceCallback))]
    public interface IKeeperService {
        
        /// <summary>
        /// No operation here sets IsOneWay, so each one is request-reply: even void methods such as
        /// OpenSession block until the service sends the matching response message.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/OpenSession", ReplyAction="http://tempuri.org/IKeeperServiceV1/OpenSessionResponse")]
        void OpenSession();
        
        /// <summary>
        /// Task form of OpenSession with the same Action and ReplyAction, so it invokes the same
        /// service operation; the Task completes when the reply arrives and faults if the call
        /// fails.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/OpenSession", ReplyAction="http://tempuri.org/IKeeperServiceV1/OpenSessionResponse")]
        global::System.Threading.Tasks.Task OpenSessionAsync();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/CloseSession", ReplyAction="http://tempuri.org/IKeeperServiceV1/CloseSessionResponse")]
        void CloseSession();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/CloseSession", ReplyAction="http://tempuri.org/IKeeperServiceV1/CloseSessionResponse")]
        global::System.Threading.Tasks.Task CloseSessionAsync();
        
        /// <summary>
        /// Returns one bool for the whole attempt. The parameter order mirrors the arguments
        /// LoginViewModel passes to ServiceEndpoint.Login: user, password, host, an empty port
        /// string, SSL flag, global catalog flag and certificate level.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/Login", ReplyAction="http://tempuri.org/IKeeperServiceV1/LoginResponse")]
        bool Login(string user, string pass, string LdapServer, string LdapPort, bool ssl, bool useGC, int sslCertErrors);
        
        /// <summary>
        /// The Task&lt;bool&gt; form lets a caller await the login result without blocking its
        /// thread; it maps to the same Login action.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/Login", ReplyAction="http://tempuri.org/IKeeperServiceV1/LoginResponse")]
        global::System.Threading.Tasks.Task<bool> LoginAsync(string user, string pass, string LdapServer, string LdapPort, bool ssl, bool useGC, int sslCertErrors);
        
        /// <summary>
        /// Logoff has no arguments and no result, so the caller learns only that the service
        /// replied, or gets an exception if it did not.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/Logoff", ReplyAction="http://tempuri.org/IKeeperServiceV1/LogoffResponse")]
        void Logoff();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/Logoff", ReplyAction="http://tempuri.org/IKeeperServiceV1/LogoffResponse")]
        global::System.Threading.Tasks.Task LogoffAsync();
        
        /// <summary>
        /// Get and Set exchange the same BrivaLin.EnterpriseSettings type, so a value read here can
        /// be changed and sent back through SetEnterpriseSettings.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/GetEnterpriseSettings", ReplyAction="http://tempuri.org/IKeeperServiceV1/GetEnterpriseSettingsResponse")]
        BrivaLin.EnterpriseSettings GetEnterpriseSettings();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/GetEnterpriseSettings", ReplyAction="http://tempuri.org/IKeeperServiceV1/GetEnterpriseSettingsResponse")]
        global::System.Threading.Tasks.Task<BrivaLin.EnterpriseSettings> GetEnterpriseSettingsAsync();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/SetEnterpriseSettings", ReplyAction="http://tempuri.org/IKeeperServiceV1/SetEnterpriseSettingsResponse")]
        void SetEnterpriseSettings(BrivaLin.EnterpriseSettings settings);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/SetEnterpriseSettings", ReplyAction="http://tempuri.org/IKeeperServiceV1/SetEnterpriseSettingsResponse")]
        global::System.Threading.Tasks.Task SetEnterpriseSettingsAsync(BrivaLin.EnterpriseSettings settings);
        
        /// <summary>
        /// RequestTeamInfo and RequestPollingStatus return nothing; the reply only confirms that
        /// the request was received.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/RequestTeamInfo", ReplyAction="http://tempuri.org/IKeeperServiceV1/RequestTeamInfoResponse")]
        void RequestTeamInfo();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/RequestTeamInfo", ReplyAction="http://tempuri.org/IKeeperServiceV1/RequestTeamInfoResponse")]
        global::System.Threading.Tasks.Task RequestTeamInfoAsync();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/RequestPollingStatus", ReplyAction="http://tempuri.org/IKeeperServiceV1/RequestPollingStatusResponse")]
        void RequestPollingStatus();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/RequestPollingStatus", ReplyAction="http://tempuri.org/IKeeperServiceV1/RequestPollingStatusResponse")]
        global::System.Threading.Tasks.Task RequestPollingStatusAsync();
        
        /// <summary>
        /// Bridge settings travel as BrivaLin.EntBridgeSettings, a type separate from
        /// EnterpriseSettings, with GetBridgeSettings as the matching read.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/SetBridgeSettings", ReplyAction="http://tempuri.org/IKeeperServiceV1/SetBridgeSettingsResponse")]
        void SetBridgeSettings(BrivaLin.EntBridgeSettings settings);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/SetBridgeSettings", ReplyAction="http://tempuri.org/IKeeperServiceV1/SetBridgeSettingsResponse")]
        global::System.Threading.Tasks.Task SetBridgeSettingsAsync(BrivaLin.EntBridgeSettings settings);
        
        /// <summary>
        /// RunCycle takes a single bool flag, zeroOverride, and returns nothing; what the flag
        /// changes is decided by the service.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/RunCycle", ReplyAction="http://tempuri.org/IKeeperServiceV1/RunCycleResponse")]
        void RunCycle(bool zeroOverride);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/RunCycle", ReplyAction="http://tempuri.org/IKeeperServiceV1/RunCycleResponse")]
        global::System.Threading.Tasks.Task RunCycleAsync(bool zeroOverride);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/GetBridgeSettings", ReplyAction="http://tempuri.org/IKeeperServiceV1/GetBridgeSettingsResponse")]
        BrivaLin.EntBridgeSettings GetBridgeSettings();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/GetBridgeSettings", ReplyAction="http://tempuri.org/IKeeperServiceV1/GetBridgeSettingsResponse")]
        global::System.Threading.Tasks.Task<BrivaLin.EntBridgeSettings> GetBridgeSettingsAsync();
        
        /// <summary>
        /// Admin credentials travel as one BrivaLin.KeeperAdminLoginInfo object, while proxy
        /// credentials are three separate strings: endpoint, user name and password.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/SetAdminCredential", ReplyAction="http://tempuri.org/IKeeperServiceV1/SetAdminCredentialResponse")]
        void SetAdminCredential(BrivaLin.KeeperAdminLoginInfo adminLoginInfo);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/SetAdminCredential", ReplyAction="http://tempuri.org/IKeeperServiceV1/SetAdminCredentialResponse")]
        global::System.Threading.Tasks.Task SetAdminCredentialAsync(BrivaLin.KeeperAdminLoginInfo adminLoginInfo);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/SetProxyCredentials", ReplyAction="http://tempuri.org/IKeeperServiceV1/SetProxyCredentialsResponse")]
        void SetProxyCredentials(string proxyEndpoint, string proxyUsername, string proxyPassword);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/SetProxyCredentials", ReplyAction="http://tempuri.org/IKeeperServiceV1/SetProxyCredentialsResponse")]
        global::System.Threading.Tasks.Task SetProxyCredentialsAsync(string proxyEndpoint, string proxyUsername, string proxyPassword);
        
        /// <summary>
        /// DeleteProxyCredentials takes no arguments, unlike SetProxyCredentials, so it cannot name
        /// which proxy entry it affects.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/DeleteProxyCredentials", ReplyAction="http://tempuri.org/IKeeperServiceV1/DeleteProxyCredentialsResponse")]
        void DeleteProxyCredentials();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/DeleteProxyCredentials", ReplyAction="http://tempuri.org/IKeeperServiceV1/DeleteProxyCredentialsResponse")]
        global::System.Threading.Tasks.Task DeleteProxyCredentialsAsync();
        
        /// <summary>
        /// GetStatus answers with a BrivaLin.ServiceErrorType value rather than a bool;
        /// GetKeeperUserCount answers with a plain int.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/GetStatus", ReplyAction="http://tempuri.org/IKeeperServiceV1/GetStatusResponse")]
        BrivaLin.ServiceErrorType GetStatus();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/GetStatus", ReplyAction="http://tempuri.org/IKeeperServiceV1/GetStatusResponse")]
        global::System.Threading.Tasks.Task<BrivaLin.ServiceErrorType> GetStatusAsync();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/GetKeeperUserCount", ReplyAction="http://tempuri.org/IKeeperServiceV1/GetKeeperUserCountResponse")]
        int GetKeeperUserCount();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/GetKeeperUserCount", ReplyAction="http://tempuri.org/IKeeperServiceV1/GetKeeperUserCountResponse")]
        global::System.Threading.Tasks.Task<int> GetKeeperUserCountAsync();
        
        /// <summary>
        /// From here on the Action names use the IKeeperService path instead of IKeeperServiceV1.
        /// The service must dispatch these three operations under that path, or WCF rejects the
        /// call as an unmatched action.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperService/GetPublicKey", ReplyAction="http://tempuri.org/IKeeperService/GetPublicKeyResponse")]
        string GetPublicKey();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperService/GetPublicKey", ReplyAction="http://tempuri.org/IKeeperService/GetPublicKeyResponse")]
        global::System.Threading.Tasks.Task<string> GetPublicKeyAsync();
        
        /// <summary>
        /// SetSessionKey takes its key as a string parameter named encryptedKey and reports the
        /// outcome as a bool.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperService/SetSessionKey", ReplyAction="http://tempuri.org/IKeeperService/SetSessionKeyResponse")]
        bool SetSessionKey(string encryptedKey);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperService/SetSessionKey", ReplyAction="http://tempuri.org/IKeeperService/SetSessionKeyResponse")]
        global::System.Threading.Tasks.Task<bool> SetSessionKeyAsync(string encryptedKey);
        
        /// <summary>
        /// GetConfigKey returns its data as a raw byte array; no string or structured type is
        /// involved.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperService/GetConfigKey", ReplyAction="http://tempuri.org/IKeeperService/GetConfigKeyResponse")]
        byte[] GetConfigKey();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperService/GetConfigKey", ReplyAction="http://tempuri.org/IKeeperService/GetConfigKeyResponse")]
        global::System.Threading.Tasks.Task<byte[]> GetConfigKeyAsync();
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class KeeperServiceClient : global::System.ServiceModel.DuplexClientBase<IKeeperService>, IKeeperService {
        
        /// <summary>
        /// Uses the client endpoint configured for this contract in the application config. WCF
        /// cannot choose if more than one such endpoint exists, so this form needs exactly one.
        /// callbackInstance wraps the object that receives service callbacks.
        /// </summary>
        public KeeperServiceClient(global::System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        /// <summary>
        /// Picks the configured client endpoint whose name equals endpointConfigurationName, which
        /// makes this form usable when several endpoints exist.
        /// </summary>
        public KeeperServiceClient(global::System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        /// <summary>
        /// Keeps the named endpoint's binding and behaviours but replaces its address with
        /// remoteAddress, given as a URI string.
        /// </summary>
        public KeeperServiceClient(global::System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Same as the string form, but the address is an EndpointAddress object, which can also
        /// carry identity and headers.
        /// </summary>
        public KeeperServiceClient(global::System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, global::System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Needs no configuration entry: binding and address are both given in code, so the config
        /// file is not consulted for this endpoint.
        /// </summary>
        public KeeperServiceClient(global::System.ServiceModel.InstanceContext callbackInstance, global::System.ServiceModel.Channels.Binding binding, global::System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        /// <summary>
        /// Every member forwards straight to base.Channel, the proxy DuplexClientBase builds for
        /// IKeeperService. The first call opens the client if it is not yet open, and transport or
        /// service faults surface as exceptions from the call.
        /// </summary>
        public void OpenSession() {
            base.Channel.OpenSession();
        }
        
        /// <summary>
        /// Returns the channel's Task as is, with no await in the proxy, so waiting and error
        /// handling belong to whoever awaits it.
        /// </summary>
        public global::System.Threading.Tasks.Task OpenSessionAsync() {
            return base.Channel.OpenSessionAsync();
        }
        
        public void CloseSession() {
            base.Channel.CloseSession();
        }
        
        public global::System.Threading.Tasks.Task CloseSessionAsync() {
            return base.Channel.CloseSessionAsync();
        }
        
        /// <summary>
        /// Arguments pass through in the same order. The wire message follows the interface's
        /// operation contract, so parameter names in this class do not affect it.
        /// </summary>
        public bool Login(string user, string pass, string LdapServer, string LdapPort, bool ssl, bool useGC, int sslCertErrors) {
            return base.Channel.Login(user, pass, LdapServer, LdapPort, ssl, useGC, sslCertErrors);
        }
        
        public global::System.Threading.Tasks.Task<bool> LoginAsync(string user, string pass, string LdapServer, string LdapPort, bool ssl, bool useGC, int sslCertErrors) {
            return base.Channel.LoginAsync(user, pass, LdapServer, LdapPort, ssl, useGC, sslCertErrors);
        }
        
        public void Logoff() {
            base.Channel.Logoff();
        }
        
        public global::System.Threading.Tasks.Task LogoffAsync() {
            return base.Channel.LogoffAsync();
        }
        
        public BrivaLin.EnterpriseSettings GetEnterpriseSettings() {
            return base.Channel.GetEnterpriseSettings();
        }
        
        public global::System.Threading.Tasks.Task<BrivaLin.EnterpriseSettings> GetEnterpriseSettingsAsync() {
            return base.Channel.GetEnterpriseSettingsAsync();
        }
        
        public void SetEnterpriseSettings(BrivaLin.EnterpriseSettings settings) {
            base.Channel.SetEnterpriseSettings(settings);
        }
        
        public global::System.Threading.Tasks.Task SetEnterpriseSettingsAsync(BrivaLin.EnterpriseSettings settings) {
            return base.Channel.SetEnterpriseSettingsAsync(settings);
        }
        
        public void RequestTeamInfo() {
            base.Channel.RequestTeamInfo();
        }
        
        public global::System.Threading.Tasks.Task RequestTeamInfoAsync() {
            return base.Channel.RequestTeamInfoAsync();
        }
        
        /// <summary>
        /// Blocks for the reply even though nothing is returned, because the operation is
        /// request-reply.
        /// </summary>
        public void RequestPollingStatus() {
            base.Channel.RequestPollingStatus();
        }
        
        public global::System.Threading.Tasks.Task RequestPollingStatusAsync() {
            return base.Channel.RequestPollingStatusAsync();
        }
        
        public void SetBridgeSettings(BrivaLin.EntBridgeSettings settings) {
            base.Channel.SetBridgeSettings(settings);
        }
        
        public global::System.Threading.Tasks.Task SetBridgeSettingsAsync(BrivaLin.EntBridgeSettings settings) {
            return base.Channel.SetBridgeSettingsAsync(settings);
        }
        
        /// <summary>
        /// The bool goes through unchanged; the proxy adds no default or check.
        /// </summary>
        public void RunCycle(bool zeroOverride) {
            base.Channel.RunCycle(zeroOverride);
        }
        
        public global::System.Threading.Tasks.Task RunCycleAsync(bool zeroOverride) {
            return base.Channel.RunCycleAsync(zeroOverride);
        }
        
        public BrivaLin.EntBridgeSettings GetBridgeSettings() {
            return base.Channel.GetBridgeSettings();
        }
        
        public global::System.Threading.Tasks.Task<BrivaLin.EntBridgeSettings> GetBridgeSettingsAsync() {
            return base.Channel.GetBridgeSettingsAsync();
        }
        
        public void SetAdminCredential(BrivaLin.KeeperAdminLoginInfo adminLoginInfo) {
            base.Channel.SetAdminCredential(adminLoginInfo);
        }
        
        public global::System.Threading.Tasks.Task SetAdminCredentialAsync(BrivaLin.KeeperAdminLoginInfo adminLoginInfo) {
            return base.Channel.SetAdminCredentialAsync(adminLoginInfo);
        }
        
        public void SetProxyCredentials(string proxyEndpoint, string proxyUsername, string proxyPassword) {
            base.Channel.SetProxyCredentials(proxyEndpoint, proxyUsername, proxyPassword);
        }
        
        public global::System.Threading.Tasks.Task SetProxyCredentialsAsync(string proxyEndpoint, string proxyUsername, string proxyPassword) {
            return base.Channel.SetProxyCredentialsAsync(proxyEndpoint, proxyUsername, proxyPassword);
        }
        
        public void DeleteProxyCredentials() {
            base.Channel.DeleteProxyCredentials();
        }
        
        public global::System.Threading.Tasks.Task DeleteProxyCredentialsAsync() {
            return base.Channel.DeleteProxyCredentialsAsync();
        }
        
        /// <summary>
        /// The status value is returned exactly as the channel deserialised it.
        /// </summary>
        public BrivaLin.ServiceErrorType GetStatus() {
            return base.Channel.GetStatus();
        }
        
        public global::System.Threading.Tasks.Task<BrivaLin.ServiceErrorType> GetStatusAsync() {
            return base.Channel.GetStatusAsync();
        }
        
        public int GetKeeperUserCount() {
            return base.Channel.GetKeeperUserCount();
        }
        
        public global::System.Threading.Tasks.Task<int> GetKeeperUserCountAsync() {
            return base.Channel.GetKeeperUserCountAsync();
        }
        
        /// <summary>
        /// The key operations forward like the rest; only their Action names, set on the interface,
        /// differ.
        /// </summary>
        public string GetPublicKey() {
            return base.Channel.GetPublicKey();
        }
        
        public global::System.Threading.Tasks.Task<string> GetPublicKeyAsync() {
            return base.Channel.GetPublicKeyAsync();
        }
        
        public bool SetSessionKey(string encryptedKey) {
            return base.Channel.SetSessionKey(encryptedKey);
        }
        
        public global::System.Threading.Tasks.Task<bool> SetSessionKeyAsync(string encryptedKey) {
            return base.Channel.SetSessionKeyAsync(encryptedKey);
        }
        
        /// <summary>
        /// The byte array is handed back as returned by the channel, with no copy or check in the
        /// proxy.
        /// </summary>
        public byte[] GetConfigKey() {
            return base.Channel.GetConfigKey();
        }
        
        /// <summary>
        /// Task form of GetConfigKey, bound to the same action; the array is available once the
        /// awaited reply arrives.
        /// </summary>
        public global::System.Threading.Tasks.Task<byte[]> GetConfigKeyAsync() {
            return base.Channel.GetConfigKeyAsync();
        }
    }
}
