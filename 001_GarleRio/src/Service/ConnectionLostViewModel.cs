/*
 * Backs the connection-lost overlay. Reconnect resets the service endpoint, waits for the
 * connection to return, then on the UI thread hides the overlay and either exchanges a session key
 * or logs out. CancelCommand stops that wait through the shared _tokenSource field, which links
 * Reconnect and Cancel. A new Reconnect cancels any wait still running before it starts its own.
 */
namespace GarleRio.Service
{
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using BrivaLin;

    public class ConnectionLostViewModel : ContainerViewModel
    {
        /// <summary>
        /// Token source of the wait now in progress, or null when none; Cancel reads it to stop
        /// that wait.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        public ConnectionLostViewModel(IServiceResolver container) : base(container)
        {
            this.CancelCommand = new CommandHandler(() =>
            {
                this.Cancel();
            }, null);
        }

        public ICommand CancelCommand { get;}

        /// <summary>
        /// As async void it can't be awaited by callers. After a cancelled wait the overlay is
        /// still hidden, and IsConnected then picks between the session key exchange and logging
        /// out.
        /// </summary>
        public async void Reconnect()
        {
            if (_tokenSource != null && _tokenSource.Token.CanBeCanceled)
            {
                _tokenSource.Cancel();
            }
            var tokenSource = new CancellationTokenSource();
            _tokenSource = tokenSource;

            var endpoint = this.Container.Resolve<ServiceEndpoint>();
            endpoint.Reset();

            try
            {
                await endpoint.WaitForServiceConnection(tokenSource.Token);
            }
            catch (TaskCanceledException)
            {
                // can be cancelled when during WaitForServiceConnection
            }
            finally
            {
                // A later Reconnect may have put its own source in the field already.
                Interlocked.CompareExchange(ref _tokenSource, null, tokenSource);
                tokenSource.Dispose();
            }

            await Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var navigator = this.Container.Resolve<INavigatorService>();
                navigator.HideOverlay();

                if (endpoint.IsConnected)
                {
                    endpoint.ExchangeSessionKey();
                }
                else
                {
                    navigator.LoggedOut();
                }
            }));
        }

        private void Cancel()
        {
            if (_tokenSource != null && !_tokenSource.IsCancellationRequested)
            {
                _tokenSource.Cancel();
            }
            this.Container.Resolve<INavigatorService>().HideOverlay();
        }
    }
}
