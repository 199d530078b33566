namespace GarleRio.ZenviFenReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IKeeperServiceCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IKeeperServiceV1/HeartBeat")]
        void HeartBeat();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IKeeperServiceV1/LogMessage")]
        void LogMessage(BrivaLin.SeverityLevel severity, string message);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IKeeperServiceV1/Shutdown")]
        void Shutdown(int seconds, string reason);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IKeeperServiceV1/Refresh")]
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
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/IKeeperServiceV1/ServiceError")]
        void ServiceError(BrivaLin.ServiceErrorType type);
    }
}
