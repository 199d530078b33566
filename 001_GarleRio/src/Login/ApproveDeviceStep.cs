/*
 * Login step for approving this device over one chosen channel, with a single resend button; Next
 * is allowed once any code is typed.
 */
using KeeperSecurity.Authentication;

namespace GarleRio.Login
{
    public class ApproveDeviceStep : BaseTwoFactorDeviceApproveStep, ILoginStep
    {
        public ApproveDeviceStep(DeviceApprovalChannel channel) 
            : base(channel)
        {
            // Only the two-factor channel marks the code as secured, and the same test picks the
            // push action of the one action button.
            this.IsCodeSecured = channel == DeviceApprovalChannel.TwoFactor;
            this.TwoFactorActionButtons = new TwoFactorActionButton[]
            {
                new TwoFactorActionButton(channel == DeviceApprovalChannel.TwoFactor ? TwoFactorPushAction.Duo : TwoFactorPushAction.Email)
            };
        }

        public bool CanGoNext()
        {
            return !string.IsNullOrEmpty(this.Code);
        }
    }
}
