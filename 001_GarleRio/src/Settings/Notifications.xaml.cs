/*
 * Code-behind for the notifications screen. It only loads the XAML, whose root is named
 * NotificationsScreen.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarleRio.Settings
{
    /// <summary>
    /// Interaction logic for Notifications.xaml
    /// </summary>
    public partial class Notifications : UserControl
    {

        public Notifications()
        {
            InitializeComponent();
        }
    }
}
