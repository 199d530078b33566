/*
 * A side-menu entry that raises change notifications so its badge updates live. Ids below 100 name
 * screens and ids from 101 name actions. Setting the notification count also refreshes the derived
 * badge text.
 */
using System.ComponentModel;

namespace GarleRio.Settings
{
    public class MenuItem : INotifyPropertyChanged
    {
        internal const int ConfigurationScreen = 1;
        internal const int DirectoryServiceScreen = 2;
        internal const int AccountScreen = 3;
        internal const int NotificationScreen = 4;

        internal const int BridgeLogAction = 101;
        internal const int AdminConsoleAction = 102;
        internal const int UserGuideAction = 103;

        /// <summary>
        /// Backing field for NotificationCount, kept so the setter can raise change events.
        /// </summary>
        int _notificationCount;

        public int Id { get; set; }

        public string IconKey { get; set; }

        public string Text { get; set; }

        public int NotificationCount
        {
            get => _notificationCount;
            set
            {
                _notificationCount = value;
                OnPropertyChanged(nameof(NotificationCount));
                // NotificationText is derived from the count, so it must be re-raised here or its
                // bindings would show a stale badge.
                OnPropertyChanged(nameof(NotificationText));
            }
        }

        public string NotificationText
        {
            get
            {
                // Zero or negative gives null, one to nine gives the digit, and anything larger
                // gives "9+". For example, 12 shows "9+".
                if (NotificationCount <= 0)
                    return null;
                if (NotificationCount <= 9)
                    return NotificationCount.ToString();
                return "9+";
            }
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
