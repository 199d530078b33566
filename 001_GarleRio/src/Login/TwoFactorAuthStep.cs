/*
 * Two-factor code entry for one channel, with one action button for each push action offered for
 * that channel.
 */
using KeeperSecurity.Authentication;
using System.Linq;

namespace GarleRio.Login
{
    public class TwoFactorAuthStep : BaseTwoFactorDeviceApproveStep, ILoginStep
    {
        public TwoFactorAuthStep(TwoFactorChannel channel, TwoFactorPushAction[] pushes) : base(channel)
        {
            this.IsCodeSecured = channel == TwoFactorChannel.RSASecurID;
            // A null push list leaves TwoFactorActionButtons null rather than empty.
            if (pushes != null)
            {
                this.TwoFactorActionButtons = pushes.Select(x => new TwoFactorActionButton(x)).ToArray();
            }
        }

        public bool CanGoNext()
        {
            return !string.IsNullOrEmpty(this.Code);
        }
    }
}
