/*
 * Hosts the settings screen with its collapsible menu. The expanded state is taken from the saved
 * application setting before the XAML loads. It lives in a dependency property, so bindings follow
 * it when the menu button flips it.
 */
using System.Windows;
using System.Windows.Controls;
using GarleRio.Properties;

namespace GarleRio.Settings
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : UserControl
    {
        public static readonly DependencyProperty IsMenuExpandedProperty =
            DependencyProperty.Register("IsMenuExpanded", typeof(bool), typeof(Settings));

        public Settings()
        {
            var d = GarleRio.Properties.Settings.Default;
            // Set before InitializeComponent so the XAML bindings see the saved state on their
            // first read.
            IsMenuExpanded = d.IsMenuExpanded;
            InitializeComponent();
        }

        public bool IsMenuExpanded
        {
            get => (GetValue(IsMenuExpandedProperty) as bool?) ?? true;
            set => SetValue(IsMenuExpandedProperty, value);
        }

        void Menu_Button_Click(object sender, RoutedEventArgs e)
        {
            // Changes only the in-memory value. Nothing here writes it back to the saved setting.
            IsMenuExpanded = !IsMenuExpanded;
        }

        void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be bound, so the connection page's password is copied
            // to its view model here.
            if (sender is PasswordBox box && box.DataContext is Controls.IPassword page)
            {
                page.Password = box.Password;
            }
        }
    }
}
