/*
 * The notifications screen's view model. It edits the notification list owned by the parent
 * SettingsViewModel, and after each removal it asks the parent to refresh the bridge status.
 */
using BrivaLin;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace GarleRio.Settings
{
    public class NotificationViewModel : SettingsProxyViewModel
    {
        public NotificationViewModel(SettingsViewModel settingsVm) : base(settingsVm)
        {
            // Clear all is enabled only while at least one notification exists. Delete has no
            // can-execute check.
            ClearAllCommand = new CommandHandler(ClearAll, CanClearAll);
            DeleteItemCommand = new CommandParameterHandler(DeleteItem, null);
        }

        #region Properties && Commands

        public ObservableCollection<Notification> Notifications => _settingsVm.Notifications;

        public ICommand ClearAllCommand { get; }
        public ICommand DeleteItemCommand { get; }

        #endregion

        #region Methods

        void ClearAll()
        {
            Notifications.Clear();
            // Runs after the shared list has changed, so the refresh sees the emptied list.
            _settingsVm.RefreshBridgeStatus();
        }

        bool CanClearAll()
        {
            return Notifications.Count > 0;
        }

        void DeleteItem(object id)
        {
            // Equals(object, object) compares boxed ids by value, so a boxed 5 matches an Id of 5.
            // An unknown id leaves the list and status untouched.
            var channelToDelete = Notifications.Where(x => Equals(x.Id, id)).FirstOrDefault();
            if (channelToDelete != null)
            {
                Notifications.Remove(channelToDelete);
                _settingsVm.RefreshBridgeStatus();
            }
        }

        #endregion
    }
}
