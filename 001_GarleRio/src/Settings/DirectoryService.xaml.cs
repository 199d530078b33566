/*
 * Code-behind for the directory service screen. It only loads the XAML, which holds the DomainList
 * list box.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarleRio.Settings
{
    /// <summary>
    /// Interaction logic for DirectoryService.xaml
    /// </summary>
    public partial class DirectoryService : UserControl
    {
        public DirectoryService()
        {
            InitializeComponent();
        }
    }
}
