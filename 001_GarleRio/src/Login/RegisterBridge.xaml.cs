using System.Windows;
using System.Windows.Controls;

namespace GarleRio.Login
{
    /// <summary>
    /// Interaction logic for RegisterBridge.xaml
    /// </summary>
    public partial class RegisterBridge : UserControl
    {
        public RegisterBridge()
        {
            InitializeComponent();
        }
    }
}
