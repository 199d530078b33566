namespace GarleRio.Settings
{
    /// <summary>
    /// The settings screens, valued as the MenuItem ids of their menu entries.
    /// </summary>
    public enum ScreenSet
    {
        Configuration = MenuItem.ConfigurationScreen,
        DirectoryServices = MenuItem.DirectoryServiceScreen,
        Accounts = MenuItem.AccountScreen,
        Notifications = MenuItem.NotificationScreen,
    }
}
