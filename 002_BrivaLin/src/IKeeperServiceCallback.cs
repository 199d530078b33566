/*
 * Defines the messages the service pushes to a connected console, and the flags telling it which
 * views to reload.
 */
using System;
using System.ServiceModel;

namespace BrivaLin
{
    [Flags]
    public enum RefreshType
    {
        NONE = 0,
        ADINFO = 1,
        KEEPERINFO = 2,
        POLLING = 4,
        SETTINGS = 8,
        BRGSETTINGS = 16,
        NOTIFICATION = 32,
        /// <summary>
        /// 255 sets all eight low bits, covering every defined flag plus two unassigned ones.
        /// </summary>
        ALL = 255,
        Polling = POLLING,
        PollingStatus = POLLING,
        Execute = POLLING,
        REFRESH_STATUS = POLLING,
        Notification = NOTIFICATION,
        REFRESH_NOTIFICATIONS = NOTIFICATION,
        Settings = SETTINGS,
        REFRESH_TREEKEY = BRGSETTINGS,
        UnRegistered = BRGSETTINGS,
    }

    public interface IKeeperServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void HeartBeat();

        [OperationContract(IsOneWay = true)]
        void LogMessage(SeverityLevel severity, string message);

        [OperationContract(IsOneWay = true)]
        void Shutdown(int seconds, string reason);

        [OperationContract(IsOneWay = true)]
        [ServiceKnownType(typeof(Notification))]
        void Refresh(RefreshType mode, object dataObject, string message);

        [OperationContract(IsOneWay = true)]
        void ServiceError(ServiceErrorType type);
    }
}
