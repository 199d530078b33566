/*
 * The directory services screen's view model. It lists the directory's domains merged with their
 * saved entries (LoadDomainList). Ticking a domain adds it to ClientSettings.Domains and unticking
 * removes it. The top-level node and the four filters of the selected domain are edited on its
 * entry in ClientSettings when it is ticked, otherwise on the loaded domain, which is what a later
 * tick adds. The background bind check marks the domains that cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BrivaLin;

namespace GarleRio.Settings
{
    /// <summary>
    /// Loaded domains keyed by DomainGuid, replaced on each successful reload. OnDomainChanged adds
    /// from it and Current falls back to it, so every view model in Domains has its GUID here.
    /// </summary>
    public class DirectoryServiceViewModel : SettingsProxyViewModel
    {
        private Dictionary<string, KSDomain> _domains = new Dictionary<string, KSDomain>();
        private KSDomainViewModel _selectedDomain;

        public DirectoryServiceViewModel(SettingsViewModel settingsVm) : base(settingsVm)
        {
        }

        public IList<KSDomainViewModel> Domains { get; private set; } = new KSDomainViewModel[0];

        public bool IsLoading => _settingsVm.DomainsAreLoading;

        public string LoadError { get; private set; }

        /// <summary>
        /// A reload while another one runs is skipped unless forced.
        /// </summary>
        public async Task ReloadDomainList(bool force)
        {
            // The flag is kept on _settingsVm rather than here, so IsLoading reads the same value
            // that this guard tests.
            if (_settingsVm.DomainsAreLoading && !force)
                return;
            _settingsVm.DomainsAreLoading = true;
            OnPropertyChanged(nameof(IsLoading));
            // Settings is read once into a local so that the background load and the IsChecked
            // test below use the same object.
            var settings = Settings;
            try
            {
                // LoadDomainList runs off the calling thread and gets OnDomainsChecked as its
                // callback for the reachability results. A null result counts as no domains.
                var domains = await Task.Run(() => settings.LoadDomainList(OnDomainsChecked)) ?? Enumerable.Empty<KSDomain>();
                // Two domains with the same DomainGuid make ToDictionary throw, which lands in the
                // catch below: Domains becomes an empty list and LoadError takes the exception's
                // message.
                _domains = domains.ToDictionary(x => x.DomainGuid);
                Domains = domains.Select(x =>
                {
                    // IsChecked is set in the initializer, before OnDomainChanged is attached, so
                    // marking already saved domains does not remove and re-add them in
                    // Settings.Domains.
                    var vm = new KSDomainViewModel(x)
                    {
                        IsChecked = settings.Domains.Any(d => d.DomainGuid == x.DomainGuid)
                    };
                    vm.PropertyChanged += OnDomainChanged;
                    return vm;
                }).ToArray();
                LoadError = null;
            }
            catch (Exception e)
            {
                Domains = new KSDomainViewModel[0];
                LoadError = e.Message;
            }
            _settingsVm.DomainsAreLoading = false;
            // Prefers the first ticked domain, then the first domain, and is null when there are
            // none. With A unticked and B ticked, B is selected.
            SelectedDomain = Domains.FirstOrDefault(x => x.IsChecked) ?? Domains.FirstOrDefault();
            OnPropertyChanged("");
        }

        /// <summary>
        /// Each domain whose GUID is in the error map is marked offline with that message. The
        /// rest, or all of them when the map is null, are marked online with no error. With errors
        /// {g1: timeout}, g1 goes offline and every other domain goes online.
        /// </summary>
        private void OnDomainsChecked(Dictionary<string, string> errors)
        {
            foreach (var domain in Domains)
            {
                string error = null;
                errors?.TryGetValue(domain.DomainGuid, out error);
                domain.ConnectionError = error;
                domain.IsOnline = error == null;
            }
        }

        private void OnDomainChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(KSDomainViewModel.IsChecked))
                return;
            var domain = (KSDomainViewModel)sender;
            // Removing by GUID first leaves at most one entry per domain. On a tick, the loaded
            // object from _domains goes in, which is the same object Current edited while the
            // domain was unticked.
            Settings.Domains.RemoveAll(x => x.DomainGuid == domain.DomainGuid);
            if (domain.IsChecked)
                Settings.Domains.Add(_domains[domain.DomainGuid]);
            OnPropertyChanged(nameof(Domains));
        }

        public KSDomainViewModel SelectedDomain
        {
            get => _selectedDomain;
            set
            {
                _selectedDomain = value;
                OnPropertyChanged("");
            }
        }

        /// <summary>
        /// Looked up anew on every read, so after a tick or an untick the same property switches
        /// between the saved entry and the loaded domain with no copying.
        /// </summary>
        private KSDomain Current => _selectedDomain == null ? null
            : Settings.Domains.FirstOrDefault(x => x.DomainGuid == _selectedDomain.DomainGuid) ?? _domains[_selectedDomain.DomainGuid];

        public string TopLevelNode
        {
            get => Current?.TopLevelNode;
            set
            {
                Current.TopLevelNode = value;
                OnPropertyChanged();
            }
        }

        public string NodeFilter
        {
            get => Current?.NodeFilter;
            set
            {
                Current.NodeFilter = value;
                OnPropertyChanged();
            }
        }

        public string RoleFilter
        {
            get => Current?.RoleFilter;
            set
            {
                Current.RoleFilter = value;
                OnPropertyChanged();
            }
        }

        public string TeamFilter
        {
            get => Current?.TeamFilter;
            set
            {
                Current.TeamFilter = value;
                OnPropertyChanged();
            }
        }

        public string UserFilter
        {
            get => Current?.UserFilter;
            set
            {
                Current.UserFilter = value;
                OnPropertyChanged();
            }
        }
    }
}
