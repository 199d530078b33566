/*
 * Starts the app and acts as its navigator. It builds the main window and a service resolver,
 * registers the endpoint, itself and a message box factory, then shows the login screen. LoggedIn
 * and LoggedOut swap the root screen through MainWindow.SetRoot. isLoggedIn decides how a service
 * shutdown is handled: a reconnect overlay when logged in, otherwise an endpoint reset and a
 * return to login. A faulted channel on the UI thread also returns to login with an information
 * message. Overlays, modal screens and a single log window with a remembered position are handled
 * here too.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using GarleRio.Service;
using GarleRio.ViewModel;
using System.ServiceModel;
using GarleRio.Log;
using GarleRio.Settings;
using GarleRio.Login;
using GarleRio.UI;

namespace GarleRio
{
    public partial class App : Application, INavigatorService
    {
        /// <summary>
        /// Its OverlayContent is the element that DisplayOverlay and HideOverlay set.
        /// </summary>
        private MainWindowViewModel mainWindowVm;
        /// <summary>
        /// Set only by LoggedIn and LoggedOut; read on the UI thread when the service shuts down.
        /// </summary>
        private bool isLoggedIn;

        public IServiceResolver Container { get; private set; }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            this.MainWindow = new MainWindow();
            mainWindowVm = new MainWindowViewModel();
            this.MainWindow.DataContext = mainWindowVm;
            this.MainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var container = new ServiceResolver();
            var endpoint = new ServiceEndpoint();
            endpoint.ShutdownEvent += OnServiceDisconnect;
            // The lambda always returns the same endpoint, so every resolve shares one connection
            // and its ShutdownEvent handler.
            container.RegisterType<ServiceEndpoint>(() => endpoint, true);
            container.RegisterType<INavigatorService>(() => this, true);
            // A new message box is created for each resolve. From another thread, creation is
            // marshalled to the UI thread, and .Result blocks the caller until the box exists.
            container.RegisterType<IMessageBoxService>(
                () => {
                    if (Dispatcher.Thread == System.Threading.Thread.CurrentThread)
                        return new KeeperMessageBox(this.MainWindow);
                    else
                        return Dispatcher.InvokeAsync<IMessageBoxService>(() => new KeeperMessageBox(this.MainWindow)).Result;
                }, false);
            // Container must be set before LoggedOut, which passes it to the login view model. The
            // login screen is in place before the window is shown.
            Container = container;
            LoggedOut();
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            this.MainWindow.Show();
        }

        private void OnServiceDisconnect(int seconds, string reason)
        {
            // Handling is posted to the dispatcher because it replaces UI content and may be
            // raised off the UI thread.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (isLoggedIn)
                {
                    // The overlay covers the settings screen, which stays loaded underneath while
                    // Reconnect runs.
                    var vm = new ConnectionLostViewModel(Container);
                    DisplayOverlay<ConnectionLost>(vm);
                    vm.Reconnect();
                }
                else
                {
                    Container.Resolve<ServiceEndpoint>().Reset();
                    LoggedOut();
                }
            }));
        }

        /// <summary>
        /// Only faulted-channel exceptions are marked handled; every other exception stays
        /// unhandled. Recovery is posted rather than run inline, so it runs after the failing
        /// dispatcher operation has unwound.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception is CommunicationObjectFaultedException)
            {
                e.Handled = true;
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Container.Resolve<ServiceEndpoint>().Reset();
                    LoggedOut();
                    var msg = new BrivaLin.Data.ResultMessage { Msg = "MSG_055", MsgType = BrivaLin.Data.KPLib.kpMessageType.Information };
                    Container.Resolve<IMessageBoxService>().ShowInfo(msg, MessageBoxButtons.OK);
                }));
            }
        }

        /// <summary>
        /// VM must have a public constructor taking exactly one IServiceResolver; otherwise
        /// GetConstructor returns null and Invoke throws NullReferenceException. Nothing happens
        /// when MainWindow is not a MainWindow.
        /// </summary>
        private void LoadScreen<V, VM>(bool resizable)
            where V : FrameworkElement, new()
            where VM : ContainerViewModel
        {
            var main = this.MainWindow as MainWindow;
            if (main != null)
            {
                var control = new V();
                var vm = typeof(VM).GetConstructor(new Type[] { typeof(IServiceResolver) })
                                    .Invoke(new object[] { Container });
                control.DataContext = vm;
                main.SetRoot(control, resizable);
            }
        }

        public void LoggedIn()
        {
            isLoggedIn = true;
            LoadScreen<Settings.Settings, Settings.SettingsViewModel>(true);
        }

        public void LoggedOut()
        {
            isLoggedIn = false;
            LoadScreen<Login.Login, Login.LoginViewModel>(false);
        }

        /// <summary>
        /// Null when no overlay is shown. Its task completes with true when the overlay is hidden
        /// or replaced.
        /// </summary>
        private TaskCompletionSource<bool> _overlayTask;
        public Task DisplayOverlay<V>(BaseViewModel vm)
            where V : FrameworkElement, new() 
        {
            // Any current overlay is closed first, so only one is shown and the previous caller's
            // task completes. Hiding an overlay does not dispose its view model.
            HideOverlay();
            var control = new V();
            control.DataContext = vm;
            mainWindowVm.OverlayContent = control;
            _overlayTask = new TaskCompletionSource<bool>();
            return _overlayTask.Task;
        }
        public void HideOverlay()
        {
            if(_overlayTask != null)
            {
                _overlayTask.SetResult(true);
                _overlayTask = null;
            }
            mainWindowVm.OverlayContent = null;
        }
        public void ShowModal<V>(BaseViewModel viewModel)
            where V : FrameworkElement, new()
        {
            var main = this.MainWindow as MainWindow;
            if (main != null)
            {
                var control = new V();
                control.DataContext = viewModel;
                main.ShowModal(control);
            }
        }

        /// <summary>
        /// Only one log window exists: an open one is found among the app's windows and restored,
        /// otherwise a new one is built.
        /// </summary>
        public void DisplayLogWindow()
        {
            Log.Log log = null;
            if(Application.Current?.Windows?.Count > 0)
            {
                for(int i = 0; i < Application.Current.Windows.Count; i++)
                {
                    if(Application.Current.Windows[i] is Log.Log)
                    {
                        log = Application.Current.Windows[i] as Log.Log;
                        break;
                    }
                }
            }
            if (log != null)
            {
                log.Visibility = Visibility.Visible;
                log.WindowState = WindowState.Normal;
                // Left Ctrl moves an open log window to 0,0 at up to 800 by 800, for example 800
                // by 728 on a 1280 by 728 work area.
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    log.Top = 0;
                    log.Left = 0;
                    log.Width = Math.Min(800, SystemParameters.WorkArea.Width);
                    log.Height = Math.Min(800, SystemParameters.WorkArea.Height);
                }
            }
            else
            {
                log = new Log.Log();
                var vm = new LogViewModel(Container);
                log.DataContext = vm;
                log.Owner = this.MainWindow;

                Properties.Settings props = GarleRio.Properties.Settings.Default;
                // The handler removes itself after its one run. On close it saves the position and
                // disposes the view model, so the next call builds a fresh window.
                EventHandler closed = null;
                closed = (s, e) =>
                {
                    props.Log_Top = (int)log.Top;
                    props.Log_Left = (int)log.Left;
                    props.Save();
                    var disp = log.DataContext as IDisposable;
                    if (disp != null)
                    {
                        disp.Dispose();
                        log.DataContext = null;
                    }
                    log.Closed -= closed;
                };
                log.Closed += closed;
                log.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                if (!Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    // The saved position is used only when Top and Left are both nonzero and Left
                    // Ctrl is not held; otherwise the log opens centred.
                    if (props.Log_Top != 0 && props.Log_Left != 0)
                    {
                        log.WindowStartupLocation = WindowStartupLocation.Manual;
                        log.Top = props.Log_Top;
                        log.Left = props.Log_Left;
                    }
                }
                log.Show();
            }
        }
    }
}
