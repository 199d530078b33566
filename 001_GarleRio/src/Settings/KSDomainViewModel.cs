/*
 * Wraps a directory domain for a selectable list. It copies the domain's name, GUID and
 * forest-root flag once, then adds checked, online and connection-error state that raises change
 * notifications.
 */
using BrivaLin;
using System.ComponentModel;

namespace GarleRio.Settings
{
    public class KSDomainViewModel : INotifyPropertyChanged
    {
        private bool isChecked;
        private bool _isOnline;
        private string _connectionError;

        public KSDomainViewModel(KSDomain domain)
        {
            IsChecked = false;
            // This is set through the field, so no notification is raised; a new entry starts
            // unchecked and online.
            _isOnline = true;

            DomainName = domain.DomainName;
            DomainGuid = domain.DomainGuid;
            IsForestRoot = domain.IsForestRoot;
        }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public bool IsForestRoot { get; }

        public string DomainName { get; }

        public string DomainGuid { get; }

        public bool IsOnline
        {
            get => _isOnline;
            set
            {
                _isOnline = value;
                OnPropertyChanged("IsOnline");
            }
        }

        public string ConnectionError
        {
            // Null or empty errors read as null, and any other text gets a bullet prefix, so
            // "timeout" reads as "● timeout" while the stored value keeps no prefix.
            get => string.IsNullOrEmpty(_connectionError) ? null : $"● {_connectionError}";
            set
            {
                _connectionError = value;
                OnPropertyChanged("ConnectionError");
            }

        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
