/*
 * Wraps the SDK's two-factor push actions and device-approval channels in small objects for
 * buttons. Each object pairs the enum value, fixed at construction, with a display title. Known
 * values map to fixed text; any other value falls back to the enum's own name, so an unlisted
 * member still shows a label.
 */
using KeeperSecurity.Authentication;

namespace GarleRio.Login
{
    public class TwoFactorActionButton
    {
        public TwoFactorActionButton(TwoFactorPushAction action)
        {
            TwoFactorAction = action;
        }

        public TwoFactorPushAction TwoFactorAction { get; }

        public string Title
        {
            get
            {
                // For example, KeeperPush is shown as "Keeper DNA" and RegenerateCode as "Send a
                // New Code".
                switch (TwoFactorAction)
                {
                    case TwoFactorPushAction.DuoPush:
                        return "Duo Push";
                    case TwoFactorPushAction.TextMessage:
                        return "Text Message";
                    case TwoFactorPushAction.VoiceCall:
                        return "Voice Call";
                    case TwoFactorPushAction.RegenerateCode:
                        return "Send a New Code";
                    case TwoFactorPushAction.KeeperPush:
                        return "Keeper DNA";
                    case TwoFactorPushAction.ResendEmail:
                        return "Resend Email";
                    default:
                        // Unlisted actions show their enum name, such as the raw member name text.
                        return TwoFactorAction.ToString();
                }
            }
        }
    }

    public class DeviceApproveActionButton
    {
        public DeviceApproveActionButton(DeviceApprovalChannel channel)
        {
            Channel = channel;
        }

        public DeviceApprovalChannel Channel { get; }
        public string Title
        {
            get
            {
                // For example, the TwoFactor channel is shown as "Use Two-Factor Method".
                switch (Channel)
                {
                    case DeviceApprovalChannel.Email:
                        return "Send Email";
                    case DeviceApprovalChannel.KeeperPush:
                        return "Send Keeper Push";
                    case DeviceApprovalChannel.TwoFactor:
                        return "Use Two-Factor Method";
                    default:
                        return Channel.ToString();
                }
            }
        }
    }
}
