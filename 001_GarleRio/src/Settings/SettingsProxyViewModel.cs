/*
 * Base class for the per-screen view models that share one SettingsViewModel. Each screen reaches
 * the settings, endpoint, resolver and message-box service through it, so every screen reads and
 * edits the same objects.
 */
using GarleRio.Service;
using BrivaLin;

namespace GarleRio.Settings
{
    public class SettingsProxyViewModel : BaseViewModel
    {
        protected readonly SettingsViewModel _settingsVm;

        public SettingsProxyViewModel(SettingsViewModel settingsVm)
        {
            _settingsVm = settingsVm;
        }

        /// <summary>
        /// Reads the parent's ClientSettings on every access instead of caching it.
        /// </summary>
        public ServiceSettings Settings => _settingsVm.ClientSettings;

        public ServiceEndpoint KeeperEndpoint => _settingsVm.KeeperEndpoint;

        public IServiceResolver Container => _settingsVm.Container;

        protected internal IMessageBoxService MsgBoxService => _settingsVm.MsgBoxService;
    }
}
