/*
 * Code-behind for the connection-lost overlay; it only loads its XAML.
 */
namespace GarleRio.Service
{
    using System.Windows.Controls;

    public partial class ConnectionLost : UserControl
    {
        public ConnectionLost()
        {
            InitializeComponent();
        }
    }
}
