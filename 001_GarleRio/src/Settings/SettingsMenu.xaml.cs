/*
 * Code-behind for the side menu. It only loads the XAML, which holds the lbScreens list box.
 */
using System.Windows.Controls;

namespace GarleRio.Settings
{
    /// <summary>
    /// Interaction logic for SettingsMenu.xaml
    /// </summary>
    public partial class SettingsMenu : UserControl
    {
        public SettingsMenu()
        {
            InitializeComponent();
        }
    }
}
