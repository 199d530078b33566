/*
 * A Button that carries a WPF Path shape and a fill brush as dependency properties and has its own
 * default style key. A coerce callback turns a null PathFill into the button's Foreground.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GarleRio.Controls
{
    public class PathButton : Button
    {
        public static readonly DependencyProperty PathProperty =
            DependencyProperty.Register("Path", typeof(Path), typeof(PathButton), new PropertyMetadata(null));

        public Path Path
        {
            get => (Path)GetValue(PathProperty);
            set => SetValue(PathProperty, value);
        }

        public static readonly DependencyProperty PathFillProperty =
            DependencyProperty.Register("PathFill", typeof(Brush), typeof(PathButton),
                new PropertyMetadata(default(Brush), null, PathFillValueCallback));

        public Brush PathFill
        {
            get => GetValue(PathFillProperty) as Brush;
            set => SetValue(PathFillProperty, value);
        }

        /// <summary>
        /// Coerce callback: a null base value becomes the control's Foreground, and any other value
        /// passes through unchanged, so the fill follows the text colour until a brush is set.
        /// </summary>
        public static object PathFillValueCallback(DependencyObject d, object baseValue)
        {
            if (baseValue == null && d is PathButton control)
                baseValue = control.Foreground;
            return baseValue;
        }

        static PathButton()
        {
            // With this override, a theme style keyed to PathButton is used instead of the plain
            // Button style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PathButton), new FrameworkPropertyMetadata(typeof(PathButton)));
        }
    }
}
