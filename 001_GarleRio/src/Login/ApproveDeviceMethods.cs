/*
 * Login step that offers one button per device-approval channel. A button passes its channel to
 * DeviceApproveCommand; there is nothing to submit with Next.
 */
using System.Linq;
using System.Windows.Input;
using KeeperSecurity.Authentication;

namespace GarleRio.Login
{
    public class ApproveDeviceMethods : ILoginStep
    {
        public ApproveDeviceMethods(DeviceApprovalChannel[] channels)
        {
            DeviceApproveActionButtons = channels.Select(x => new DeviceApproveActionButton(x)).ToArray();
        }

        public DeviceApproveActionButton[] DeviceApproveActionButtons { get; }

        public ICommand DeviceApproveCommand { get; set; }

        public bool CanGoNext()
        {
            return false;
        }
    }
}
