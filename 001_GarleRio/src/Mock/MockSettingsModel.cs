/*
 * Supplies two fixed menu collections for previewing a settings screen: screen entries and action
 * entries. Each entry names an icon resource key, display text and a numeric Id. Screens use Ids 1
 * to 4 and actions 101 to 103, so an Id identifies one item across both groups.
 */
using System.Collections.ObjectModel;
using GarleRio.Settings;

namespace GarleRio.Mock
{
    public class MockSettingsModel
    {
        public MockSettingsModel()
        {

            MenuScreens = new ObservableCollection<MenuItem>
            {
                new MenuItem
                {
                    // Only Configuration (2) and Notifications (24) set NotificationCount; the
                    // other items leave it at its default.
                    IconKey = "settings-icon",
                    Text = "Configuration",
                    NotificationCount = 2,
                    Id = 1
                },
                new MenuItem
                {
                    IconKey = "service-icon",
                    Text = "Directory Services",
                    Id = 2
                },
                new MenuItem
                {
                    IconKey = "account-icon",
                    Text = "Account",
                    Id = 3
                },
                new MenuItem
                {
                    IconKey = "notification-icon",
                    Text = "Notifications",
                    NotificationCount = 24,
                    Id = 4
                }
            };

            MenuActions = new ObservableCollection<MenuItem>
            {
                new MenuItem
                {
                    // Action Ids start at 101, keeping them apart from the screen Ids.
                    IconKey = "log-icon",
                    Text = "Bridge Log",
                    Id = 101
                },
                new MenuItem
                {
                    IconKey = "admin-icon",
                    Text = "Admin Console",
                    Id = 102
                },
                new MenuItem
                {
                    IconKey = "help-icon",
                    Text = "User Guide",
                    Id = 103
                }

            };
        }

        /// <summary>
        /// Both collections are created once in the constructor; adding items later raises
        /// collection-change notifications to bound views.
        /// </summary>
        public ObservableCollection<MenuItem> MenuScreens { get; }
        public ObservableCollection<MenuItem> MenuActions { get;} 

    }
}
