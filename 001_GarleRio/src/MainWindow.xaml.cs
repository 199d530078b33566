/*
 * Hosts every screen in one window: mainFrame shows one element at a time, and a stack keeps the
 * screens covered by ShowModal so the close button can step back through them. SetRoot replaces
 * the whole stack and disposes each screen's DataContext. When it leaves the settings screen, it
 * saves the window's position, size and menu state to user settings, and the next settings screen
 * restores them. Dragging within the top 80 pixels moves the window, and maximizing becomes a
 * normal window that fills the work area.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace GarleRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the screens hidden by ShowModal, most recent on top. Each keeps its DataContext
        /// until CloseButton_Click pops it back or SetRoot drops and disposes it.
        /// </summary>
        private Stack<FrameworkElement> _stack = new Stack<FrameworkElement>();
        public MainWindow()
        {
            InitializeComponent();

            MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    Point pos = e.GetPosition(this);
                    // Only presses in the top 80 device-independent pixels start a drag. DragMove
                    // requires the left button to be down, which the check above ensures.
                    if (pos.Y > 0 && pos.Y < 80)
                    {
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.ScrollAll;
                        this.DragMove();
                        // DragMove takes the button release, so no MouseUp follows the drag.
                        System.Windows.Input.Mouse.OverrideCursor = null;
                    }
                }
            };

            MouseUp += (s, e) =>
            {
                // Clears the move cursor set on MouseDown. OverrideCursor applies to the whole
                // app, so it would otherwise stay everywhere.
                System.Windows.Input.Mouse.OverrideCursor = null;
            };
            StateChanged += MainWindow_StateChanged;
        }

        /// <summary>
        /// Maximize becomes a Normal window at 0,0 sized to the primary work area, so the window
        /// never stays Maximized and the bounds SetRoot saves are the ones on screen.
        /// </summary>
        void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // Remove maximize mode
            if(WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                Left = 0;
                Top = 0;
                Width = SystemParameters.WorkArea.Width;
                Height = SystemParameters.WorkArea.Height;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // With screens on the stack the button acts as Back: the current view model is
            // disposed and the screen below returns with its DataContext intact.
            if (_stack.Count > 0)
            {
                var element = mainFrame.Content as FrameworkElement;
                if (element != null)
                {
                    var disp = element.DataContext as IDisposable;
                    if (disp != null)
                    {
                        element.DataContext = null;
                        disp.Dispose();
                    }
                }
                element = _stack.Pop();
                mainFrame.Content = element;
            }
            else
            {
                // At the root, SetRoot with null saves the settings geometry and disposes the
                // current view model without loading a screen, then the window closes.
                SetRoot(null, false);
                this.Close();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// resizable counts as true when null. The order matters: geometry is read from the
        /// outgoing settings screen before its view model is disposed, then every stacked screen is
        /// disposed, then the new element is shown. With a null element the old control stays in
        /// mainFrame without its DataContext.
        /// </summary>
        public void SetRoot(FrameworkElement element, bool? resizable = null)
        {
            var props = Properties.Settings.Default;
            var settings = mainFrame.Content as Settings.Settings;
            if (settings != null)
            {
                // Saves only when a value changed after truncation to int, so leaving without
                // moving the window skips Save.
                if ((int)Top != props.Settings_Top ||
                    (int)Left != props.Settings_Left ||
                    (int)Width != props.Settings_Width ||
                    (int)Height != props.Settings_Height ||
                    settings.IsMenuExpanded != props.IsMenuExpanded)
                {
                    props.Settings_Top = (int)Top;
                    props.Settings_Left = (int)Left;
                    props.Settings_Width = (int)Width;
                    props.Settings_Height = (int)Height;
                    props.IsMenuExpanded = settings.IsMenuExpanded;
                    props.Save();
                }
            }
            var prevElement = mainFrame.Content as FrameworkElement;
            var disposable = prevElement?.DataContext as IDisposable;
            if (disposable != null)
            {
                prevElement.DataContext = null;
                disposable.Dispose();
            }
            // Stacked screens are disposed too, so a new root can never step back into the
            // previous flow.
            while (_stack.Count > 0)
            {
                prevElement = _stack.Pop();
                var disp = prevElement.DataContext as IDisposable;
                if (disp != null)
                {
                    prevElement.DataContext = null;
                    disp.Dispose();
                }
            }
            if (element != null)
            {
                mainFrame.Content = element;
                var canResize = resizable ?? true;
                ResizeMode = canResize ? ResizeMode.CanResize : ResizeMode.NoResize;
                // A fixed-size screen sizes the window to its content.
                SizeToContent = canResize ? SizeToContent.Manual : SizeToContent.WidthAndHeight;
                if (element is Settings.Settings)
                {
                    // Top - Left - Width - Height
                    var area = SystemParameters.WorkArea;

                    // The default is 1000 by 740, centred in the work area. On a 1920 by 1040
                    // area, Top is (1040 - 740) / 2 = 150 and Left is (1920 - 1000) / 2 = 460. A
                    // smaller area gives a negative offset, so the window is pinned to 0 and
                    // shrunk to that dimension.
                    Width = 1000;
                    Height = 740;
                    Top = (area.Height - Height) / 2;
                    if(Top < 0)
                    {
                        Top = 0;
                        Height = area.Height;
                    }
                    Left = (area.Width - Width) / 2;
                    if (Left < 0)
                    {
                        Left = 0;
                        Width = area.Width;
                    }
                    // Holding Left Ctrl keeps the centred default. A saved Top or Left of zero
                    // counts as never saved, and saved sizes are used only strictly between 100
                    // and 2000.
                    if (!Keyboard.IsKeyDown(Key.LeftCtrl))
                    {
                        var top = props.Settings_Top;
                        var left = props.Settings_Left;
                        if (top != 0 && left != 0)
                        {
                            Top = top;
                            Left = left;
                            if (props.Settings_Width > 100 && props.Settings_Width < 2000)
                                Width = props.Settings_Width;
                            if (props.Settings_Height > 100 && props.Settings_Height < 2000)
                                Height = props.Settings_Height;
                        }
                    }
                    // Size is clamped to the work area only when the top-left corner lies inside
                    // it; a position outside it keeps its size.
                    if (Top >= 0 && Top < area.Height && Left >= 0 && Left < area.Width)
                    {
                        if (Width > area.Width)
                            Width = area.Width;
                        if (Height > area.Height)
                            Height = area.Height;
                    }
                }
            }
        }

        /// <summary>
        /// Covers the current screen without disposing it. With an empty mainFrame nothing is
        /// pushed, so closing this modal closes the window.
        /// </summary>
        public void ShowModal(FrameworkElement element)
        {
            var prevElement = mainFrame.Content as FrameworkElement;
            if (prevElement != null)
            {
                _stack.Push(prevElement);
            }
            mainFrame.Content = element;
        }
    }
}
