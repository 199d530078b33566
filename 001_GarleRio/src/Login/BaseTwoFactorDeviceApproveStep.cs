/*
 * Shared state and display text for screens that collect a verification code, either for device
 * approval or for two-factor login. The protected constructor used fixes the mode, and each
 * display property branches on that mode before reading the matching channel. The code is exposed
 * both as Code and through IPassword's Password, so a password box that writes through the
 * interface fills the code. Action buttons raise TwoFactorCommand, which forwards the push action
 * to the delegate the owner assigns.
 */
using GarleRio.Controls;
using BrivaLin.Translations;
using KeeperSecurity.Authentication;
using System;
using System.Linq;
using System.Windows.Input;

namespace GarleRio.Login
{
    public abstract class BaseTwoFactorDeviceApproveStep : IPassword
    {

        /// <summary>
        /// Set once at construction: false for device approval, true for two-factor. It decides
        /// which channel property the title, text and image read.
        /// </summary>
        private readonly bool _isTwoFactor;

        protected BaseTwoFactorDeviceApproveStep(DeviceApprovalChannel deviceApprovalChannel) : this(false)
        {
            this.DeviceApprovalChannel = deviceApprovalChannel;
        }
        protected BaseTwoFactorDeviceApproveStep(TwoFactorChannel twoFactorChannel) : this(true)
        {
            this.TwoFactorChannel = twoFactorChannel;
        }

        /// <summary>
        /// Both protected constructors chain here, so the mode flag and the command exist before
        /// the channel property is set.
        /// </summary>
        private BaseTwoFactorDeviceApproveStep(bool isTwoFactor)
        {
            this._isTwoFactor = isTwoFactor;
            this.TwoFactorCommand = new CommandParameterHandler(TwoFactorActionButtonClicked);
        }
        
        /// <summary>
        /// Assigned by the owner after construction; if it is left unset, button clicks do nothing
        /// because the call is null-conditional.
        /// </summary>
        internal Action<TwoFactorPushAction> OnTwoFactorPushActionClicked;

        public TwoFactorChannel TwoFactorChannel { get; protected set; }

        public DeviceApprovalChannel DeviceApprovalChannel { get; protected set; }

        public TwoFactorActionButton[] TwoFactorActionButtons { get; protected set; }

        public bool IsCodeSecured { get; protected set; }

        public string Code { get; set; }

        /// <summary>
        /// Aliases Code so that views writing through IPassword fill in the verification code; both
        /// names read and write one value.
        /// </summary>
        public string Password
        {
            get
            {
                return Code;
            }

            set
            {
                Code = value;
            }
        }

        public string Username { get; set; }

        public ICommand TwoFactorCommand { get; }

        public string TwoFactorTitle
        {
            get
            {
                // Only device approval by email gets the email title; every two-factor channel and
                // the other approval channels use the generic one.
                return  (!_isTwoFactor && DeviceApprovalChannel == DeviceApprovalChannel.Email) 
                    ? "Email" : "Two Factor Method";
            }
        }

        public string TwoFactorText
        {
            get
            {
                // The language-keyed table is looked up on each access, before either branch,
                // although only two two-factor cases use it.
                var translations = kpBridgeTranslation.translations[kpBridgeTranslation.GetLanguageKey()];
                if (_isTwoFactor)
                {
                    switch (TwoFactorChannel)
                    {
                        case TwoFactorChannel.GoogleAuthenticator:
                            return translations["MSG_076"];

                        case TwoFactorChannel.TextMessage:
                            return translations["MSG_075"];
                        
                        case TwoFactorChannel.Duo:
                            return "Please enter the code in your DUO app";
                        
                        case TwoFactorChannel.RSASecurID:
                            return "Please enter your RSA Passcode followed by RSA Token";

                        case TwoFactorChannel.KeeperDNA:
                            return "Please enter the code displayed on your watch";

                        default:
                            return "Please enter the code from you two-factor method.";
                    }
                }

                switch (DeviceApprovalChannel)
                {
                    case DeviceApprovalChannel.Email:
                        return "An email with a verification link and code has been sent to " + Username + ".";

                    case DeviceApprovalChannel.TwoFactor:
                        return "Please enter the code from you two-factor method.";

                    default:
                        return "???";

                }
            }
        }

        public string TwoFactorImage
        {
            get
            {
                if (_isTwoFactor)
                {
                    switch (TwoFactorChannel)
                    {
                        case TwoFactorChannel.Duo:
                            return "pack://application:,,,/images/duo.png";
                        case TwoFactorChannel.GoogleAuthenticator:
                            return "pack://application:,,,/images/google.png";
                        case TwoFactorChannel.TextMessage:
                            return "pack://application:,,,/images/text-message.png";
                        case TwoFactorChannel.RSASecurID:
                            return "pack://application:,,,/images/rsa.png";
                    }

                }
                // Reached in device approval mode and for two-factor channels without their own
                // image, so the text-message image is the fallback.
                return "pack://application:,,,/images/text-message.png";
            }
        }

        public bool TwoFactorImageShown
        {
            get
            {
                // In device approval mode the fallback path is still produced, but this flag keeps
                // it hidden.
                return _isTwoFactor && TwoFactorChannel != TwoFactorChannel.Other;
            }
        }

        private void TwoFactorActionButtonClicked(object parameter)
        {
            // Parameters of any other type are ignored, so buttons must pass a TwoFactorPushAction
            // as their command parameter.
            if (parameter is TwoFactorPushAction)
            {
                var action = (TwoFactorPushAction)parameter;
                this.OnTwoFactorPushActionClicked?.Invoke(action);
            }
        }
    }
}
