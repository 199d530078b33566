/*
 * Drives the sign-in overlay by turning each step of the AuthSync flow into a screen object that
 * the view binds through StepData. The flow is given this object as its UiCallback, and OnNextStep
 * maps the flow's current step to a screen, resets the back stack and raises change notifications.
 * NextClicked sends the current screen's input to the matching flow call. Cancel pops back to an
 * earlier screen or closes the overlay. Proxy detection runs in the background at construction and
 * may first show a proxy credentials prompt.
 */
using GarleRio.Controls;
using GarleRio.Service;
using GarleRio.UI;
using BrivaLin.Api;
using BrivaLin.Data;
using static BrivaLin.Data.KPLib;
using KeeperSecurity.Authentication;
using KeeperSecurity.Authentication.Sync;
using KeeperSecurity.Configuration;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace GarleRio.Login
{
    public class KeeperLoginViewModel : ContainerViewModel, IPassword, IAuthSyncCallback
    {
        private string _username;
        /// <summary>
        /// Screens that Cancel returns to. They are pushed only when a device approval channel
        /// opens a code screen, and the stack is cleared whenever OnNextStep runs to its end.
        /// </summary>
        private readonly Stack<ILoginStep> _backStack = new Stack<ILoginStep>();

        public KeeperLoginViewModel(IServiceResolver container, IConfigurationStorage storage) 
            : base(container)
        {
            NextCommand = new CommandHandler(NextClicked, CanClickNext);
            CancelCommand = new CommandHandler(Cancel);
            
            // A stored last server is reused; when none is stored, the library's default host is
            // used.
            var host = storage.Get().LastServer;;
            if (string.IsNullOrEmpty(host))
            {
                host = ApiSites.Instance.DefaultHost;
            }

            var endpoint = new KeeperEndpoint(storage, host)
            {
                ClientVersion = ApiCommands.GetClientVersion(),
                DeviceName = "Enterprise Bridge"
            };
            AuthFlow = new AuthSync(storage, endpoint)
            {
                UiCallback = this
            };
            // Runs on a worker so the constructor returns at once. StepData stays null until the
            // proxy callback or OnNextStep sets it, and CanClickNext treats null as not ready.
            Task.Run(async () =>
            {
                try
                {
                    // The callback receives the proxy URL and its methods and swaps in a
                    // credentials prompt; a true result is followed by cancelling the flow.
                    if (await AuthFlow.DetectProxy(
                        (proxy, methods) =>
                        {
                            StepData = new GetProxyCredentialsStep(proxy, methods);

                        }))
                    {
                        AuthFlow.Cancel();
                    }
                }
                catch (Exception e)
                {
                    ErrorText = e.Message;
                }

                // Raised whether detection succeeded, threw or set nothing, so the bindings
                // refresh in every case.
                OnPropertyChanged("ErrorText");
                OnPropertyChanged("StepData");
            });
        }

        public AuthSync AuthFlow { get; }
        
        /// <summary>
        /// Each supported flow step either installs a new screen or returns early when the matching
        /// screen is already shown, so repeated calls for the same step keep what the user has
        /// typed.
        /// </summary>
        public void OnNextStep()
        {
            string error = null;
            var step = AuthFlow.Step;
            if (step is ReadyToLoginStep)
            {
                if (!(StepData is UsernameLoginStep))
                {
                    StepData = new UsernameLoginStep() { Username = Username };
                }
                else
                {
                    return;
                }
            }
            else if (step is DeviceApprovalStep deviceTwoFactor)
            {
                // The method list and its follow-on code screen both count as already shown, so a
                // repeated call does not send the user back to the method list.
                if (!(StepData is ApproveDeviceMethods) && !(StepData is ApproveDeviceStep))
                {
                    StepData = new ApproveDeviceMethods(deviceTwoFactor.Channels)
                    {
                        DeviceApproveCommand = new CommandParameterHandler(parameter =>
                        {
                            if (parameter is DeviceApprovalChannel channel)
                            {
                                // The push is sent for every channel. Only channels other than
                                // KeeperPush open a code screen, and the method list is saved
                                // first so that Cancel can return to it.
                                deviceTwoFactor.SendPush(channel);

                                if (channel != DeviceApprovalChannel.KeeperPush)
                                {
                                    _backStack.Push(StepData);

                                    StepData = new ApproveDeviceStep(channel)
                                    {
                                        OnTwoFactorPushActionClicked = _ => deviceTwoFactor.SendPush(channel),
                                        Username = Username
                                    };
                                    OnPropertyChanged("StepData");
                                }
                            }
                        }),
                    };
                }
                else
                {
                    return;
                }


            }
            else if (step is TwoFactorStep twoFactor)
            {
                if (!(StepData is TwoFactorAuthStep))
                {
                    // Only the flow's default channel is offered, together with the push actions
                    // the flow reports for that channel.
                    StepData = new TwoFactorAuthStep(twoFactor.DefaultChannel, twoFactor.GetChannelPushActions(twoFactor.DefaultChannel))
                    {
                        OnTwoFactorPushActionClicked = action => twoFactor.SendPush(action)
                    };
                }
                else
                {
                    return;
                }
            }
            else if (step is PasswordStep)
            {
                if (!(StepData is EnterMasterPasswordStep))
                {
                    StepData = new EnterMasterPasswordStep(Username);
                }
                else
                {
                    return;
                }
            }
            else if (step is SsoTokenStep)
            {
                // SSO is reported as an error, but StepData is not replaced, so the current screen
                // stays up.
                error = "SSO Login is not supported.";
            }
            else if (step is ConnectedStep)
            {
                Dismiss();
                return;
            }
            else if (step is ErrorStep errorStep)
            {
                var resultMessage = new ResultMessage
                {
                    MsgData = errorStep.Message,
                    MsgType = kpMessageType.error
                };
                // The message box is queued on the UI dispatcher and not awaited, so the overlay
                // closes right away.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.MsgBoxService.ShowInfo(resultMessage, MessageBoxButtons.OK);
                    }));
                
                Dismiss();
                return;
            }
            else
            {
                error = "Unsupported login step";
            }

            _backStack.Clear();
            ErrorText = error;
            OnPropertyChanged("ErrorText");
            OnPropertyChanged("StepData");
        }

        public void OnMessage(string message)
        {
        }

        public string Username
        {
            get
            {
                return this._username;
            }
            set
            {
                this._username = value;
                // A non-empty name is copied into a username screen that is showing; an empty
                // value only updates the field.
                if (!string.IsNullOrEmpty(this._username))
                {
                    if (this.StepData is UsernameLoginStep loginStep)
                    {
                        loginStep.Username = this._username;
                    }
                }
            }
        }

        public ILoginStep StepData { get; set; }

        public string ErrorText { get; set; }

        
        /// <summary>
        /// Reads and writes through whichever current screen implements IPassword; with any other
        /// screen, reads give null and writes are dropped.
        /// </summary>
        public string Password
        {
            get => (this.StepData as IPassword)?.Password;
            set
            {
                if (this.StepData is IPassword password)
                {
                    password.Password = value;
                }
            }
        }
        
        public ICommand NextCommand { get; }
        
        public ICommand CancelCommand { get; }
        
        /// <summary>
        /// Dispatches on the screen type, and for code and password screens also on the flow's
        /// step. A screen left over after the flow has moved on therefore falls through to
        /// OnNextStep.
        /// </summary>
        async private void NextClicked()
        {
            // Cleared and announced before any await, so an old error disappears while the request
            // runs.
            this.ErrorText = null;
            OnPropertyChanged("ErrorText");

            try
            {
                if (this.StepData is UsernameLoginStep username)
                {
                    // Unless the flow is still at ConnectToRegion, it is cancelled before Login is
                    // called again.
                    if (AuthFlow.Step.State != AuthState.ConnectToRegion)
                    {
                        AuthFlow.Cancel();
                    }
                    this.Username = username.Username;
                    AuthFlow.ResumeSession = true;
                    AuthFlow.AlternatePassword = username.SsoAlternateLogin;
                    await AuthFlow.Login(username.Username);
                }
                else if (this.StepData is ApproveDeviceStep devApr && AuthFlow.Step is DeviceApprovalStep deviceTwoFactor)
                {
                    await deviceTwoFactor.SendCode(devApr.DeviceApprovalChannel, devApr.Code);
                }
                else if (this.StepData is TwoFactorAuthStep twoFA && this.AuthFlow.Step is TwoFactorStep twoFactor)
                {
                    // Every two-factor code is sent with the Forever duration.
                    twoFactor.Duration = TwoFactorDuration.Forever;
                    await twoFactor.SendCode(twoFA.TwoFactorChannel, twoFA.Code);
                }
                else if (this.StepData is EnterMasterPasswordStep enterPassword && this.AuthFlow.Step is PasswordStep pwd)
                {
                    try
                    {
                        await pwd.VerifyPassword(enterPassword.Password);
                    }
                    catch (KeeperAuthFailed)
                    {
                        this.ErrorText = "Invalid email or password combination, please re-enter.";
                    }
                }
                else if (this.StepData is GetProxyCredentialsStep getProxyCredentialsStep)
                {
                    // The proxy built from the typed credentials is set on the endpoint before
                    // detection is retried. Every failure path clears it again, so later calls are
                    // made without it.
                    var proxy = getProxyCredentialsStep.ProxyUrl.GetWebProxyForCredentials(
                        getProxyCredentialsStep.ProxyMethods,
                        getProxyCredentialsStep.Username,
                        getProxyCredentialsStep.Password);
                    AuthFlow.Endpoint.WebProxy = proxy;
                    try
                    {
                        if (await AuthFlow.DetectProxy())
                        {
                            AuthFlow.Cancel();
                            OnNextStep();
                        }
                        else
                        {
                            AuthFlow.Endpoint.WebProxy = null;
                            this.ErrorText = "Invalid proxy username and/or password combination, please re-enter.";
                        }
                    }
                    catch (WebException we)
                    {
                        AuthFlow.Endpoint.WebProxy = null;

                        // An HTTP 401 response is reported as rejected credentials; any other web
                        // error shows its own message.
                        if (we.Response is HttpWebResponse webResponse 
                            && webResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            this.ErrorText = "Invalid proxy username and/or password combination, please re-enter.";
                        }
                        else
                        {
                            this.ErrorText = we.Message;
                        }
                    }
                    catch (Exception ex)
                    {
                        AuthFlow.Endpoint.WebProxy = null;

                        this.ErrorText = ex.Message;
                    }
                }
                else
                {
                    OnNextStep();
                }
            }
            catch (Exception exc)
            {
                this.ErrorText = exc.Message;
            }

            OnPropertyChanged("ErrorText");
        }

        public bool CanClickNext()
        {
            // With no screen yet, Next stays disabled.
            return this.StepData?.CanGoNext() ?? false;
        }

        private void Cancel()
        {
            this.ErrorText = null;
            OnPropertyChanged("ErrorText");

            // Only screens pushed by the device approval method list can be returned to; when
            // there are none, Cancel closes the overlay.
            if (_backStack.Count > 0)
            {
                this.StepData = _backStack.Pop();
                OnPropertyChanged("StepData");
            }
            else
            {
                Dismiss();
            }
        }

        private void Dismiss()
        {
            Container.Resolve<INavigatorService>().HideOverlay();
        }
    }
}
