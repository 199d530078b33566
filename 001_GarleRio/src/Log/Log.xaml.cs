/*
 * Code-behind for the log window. Pressing the left button drags the window under a move cursor,
 * the end of the drag restores the cursor, and two buttons minimize or close the window.
 */
using System.Windows;
using System.Windows.Input;

namespace GarleRio.Log
{
    /// <summary>
    /// Interaction logic for Log.xaml
    /// </summary>
    public partial class Log
    {
        public Log()
        {
            InitializeComponent();

            MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    var point = e.GetPosition(this);

                    var x = point.X;
                    var y = point.Y;

                    // OverrideCursor applies to the whole application, not only this window.
                    // DragMove runs until the button is released and takes that release, so no
                    // MouseUp follows: the cursor is reset here.
                    Mouse.OverrideCursor = Cursors.ScrollAll;
                    DragMove();
                    Mouse.OverrideCursor = null;
                }
            };

            MouseUp += (s, e) =>
            {
                // Null removes the override, so elements show their own cursors again.
                Mouse.OverrideCursor = null;
            };
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
