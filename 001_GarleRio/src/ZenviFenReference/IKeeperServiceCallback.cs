namespace GarleRio.ZenviFenReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IKeeperServiceCallback {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/HeartBeat", ReplyAction="http://tempuri.org/IKeeperServiceV1/HeartBeatResponse")]
        void HeartBeat();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/LogMessage", ReplyAction="http://tempuri.org/IKeeperServiceV1/LogMessageResponse")]
        void LogMessage(BrivaLin.SeverityLevel severity, string message);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/Shutdown", ReplyAction="http://tempuri.org/IKeeperServiceV1/ShutdownResponse")]
        void Shutdown(int seconds, string reason);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/Refresh", ReplyAction="http://tempuri.org/IKeeperServiceV1/RefreshResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.EnterpriseSettings))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.DomainSettings[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.DomainSettings))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.LdapAttribute[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.LdapAttribute))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.EntBridgeSettings))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.EntBridgeSeat))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.KeeperAdminLoginInfo))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.ServiceErrorType))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.SeverityLevel))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.Notification))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.NotificationTypes))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(BrivaLin.RefreshType))]
        void Refresh(BrivaLin.RefreshType mode, object dataObject, string message);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IKeeperServiceV1/ServiceError", ReplyAction="http://tempuri.org/IKeeperServiceV1/ServiceErrorResponse")]
        void ServiceError(BrivaLin.ServiceErrorType type);
    }
}
