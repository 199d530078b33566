/*
 * A plain data model of a managed client company. It is built either empty, for setters or binding
 * to fill, or copied field by field from the SDK's enterprise managed-company object.
 */
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarleRio.Service;
using GarleRio.Properties;
using BrivaLin;

namespace GarleRio.Settings
{
    #region Models

    public class ManagedCompany
    {
        public ManagedCompany()
        {
        }

        /// <summary>
        /// Copies the four values once, so later changes to the source object do not reach this
        /// instance.
        /// </summary>
        public ManagedCompany(KeeperSecurity.Enterprise.EnterpriseManagedCompany emc)
        {
            EnterpriseId = emc.EnterpriseId;
            EnterpriseName = emc.EnterpriseName;
            ProductId = emc.ProductId;
            IsExpired = emc.IsExpired;
        }
        public int EnterpriseId { get; set; }
        public string EnterpriseName { get; set; }
        public string ProductId { get; set; }
        public bool IsExpired { get; set; }
    }

    #endregion
}
