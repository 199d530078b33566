/*
 * Code-behind for a login control whose form area shows one step at a time. When the step form's
 * data context changes, it walks the visual tree breadth-first and blanks every PasswordBox, so a
 * password typed for one step is not kept for the next. A load handler chooses which text or
 * password field gets keyboard focus. A change handler copies each PasswordBox's text into the
 * data context when it implements IPassword, because PasswordBox.Password is not a bindable
 * dependency property.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarleRio.Controls;

namespace GarleRio.Login
{
    public partial class KeeperLogin : UserControl
    {
        public KeeperLogin()
        {
            InitializeComponent();

            // Clear password boxes when the step changes
            stepForm.DataContextChanged += (sender, e) =>
            {
                // The list works as a growing queue; the index loop also visits children appended
                // during the walk. PasswordBoxes are cleared and not descended into.
                var ol = new List<FrameworkElement> { stepForm };
                for (int i = 0;  i < ol.Count; i++)
                {
                    var ui = ol[i];
                    for(int ci = 0; ci < VisualTreeHelper.GetChildrenCount(ui); ci++)
                    {
                        var child = VisualTreeHelper.GetChild(ui, ci) as FrameworkElement;
                        if (child != null)
                        {
                            if (child is PasswordBox pb)
                            {
                                pb.Password = "";
                            }
                            else
                            {
                                ol.Add(child);
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Candidates are the sender itself if it is a text or password box, or only the direct
        /// children of a Panel sender. Hidden fields and read-only text boxes are skipped. The
        /// first empty field wins; if every field is filled, the last eligible one wins. For
        /// example, username "bob" followed by an empty password focuses the password box.
        /// </summary>
        private void FocusTextBoxOnLoad(object sender, RoutedEventArgs evt)
        {
            if (!(sender is FrameworkElement control))
            {
                return;
            }

            var fields = new List<FrameworkElement>();
            if (control is TextBox || control is PasswordBox)
            {
                fields.Add(control);
            } else if (control is Panel list)
            {
                fields.AddRange(list.Children.OfType<FrameworkElement>().Where(x => x is TextBox || x is PasswordBox));
            }

            FrameworkElement winner = null;
            foreach (var fe in fields)
            {
                if (!fe.IsVisible)
                {
                    continue;
                }

                if (fe is TextBox tb)
                {
                    if (tb.IsReadOnly)
                    {
                        continue;
                    }
                    winner = tb;
                    if (string.IsNullOrEmpty(tb.Text))
                    {
                        break;
                    }
                } else if (fe is PasswordBox pb)
                {
                    winner = pb;
                    if (string.IsNullOrEmpty(pb.Password))
                    {
                        break;
                    }
                }
            }

            if (winner != null) 
            {
                // The caret moves to the end of existing text, so typing appends.
                if (winner is TextBox tb && !string.IsNullOrEmpty(tb.Text))
                {
                    tb.CaretIndex = tb.Text.Length;
                }
                winner.Focus();
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Uses this control's DataContext, not the sender's; nothing is copied when the
            // context does not implement IPassword.
            if (DataContext is IPassword pb)
            {
                if (sender is PasswordBox txt)
                {
                    pb.Password = txt.Password;
                }
            }
        }
    }
}
