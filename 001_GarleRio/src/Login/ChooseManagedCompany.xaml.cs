/*
 * Code-behind that only loads this control's XAML markup.
 */
using System.Windows.Controls;

namespace GarleRio.Login
{
    public partial class ChooseManagedCompany : UserControl
    {
        public ChooseManagedCompany()
        {
            InitializeComponent();
        }
    }
}
