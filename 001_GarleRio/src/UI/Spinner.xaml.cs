/*
 * Defines a spinner control made of eight shrinking gray dots on a 120-by-120 canvas, with a
 * rotation named spin centered at the canvas middle. The constructor sets the base Height and
 * Width to zero.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarleRio.UI
{
    /// <summary>
    /// Interaction logic for Spinner.xaml
    /// </summary>
    public partial class Spinner : UserControl
    {
        public Spinner()
        {
            InitializeComponent();
            base.Height = 0;
            base.Width = 0;
        }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public new double Height { get; }
        public new double Width { get; }
        public Brush FillColor { get; set; }
        public Brush BorderColor { get; set; }
    }
}
