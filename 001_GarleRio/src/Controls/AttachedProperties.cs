/*
 * Registers an attached bool IsAlert property with a default of false that any WPF element can
 * carry; because of AffectsRender, setting it makes the element render again.
 */
using System.Windows;

namespace GarleRio.Controls
{
    public static class AttachedProperties
    {
        public static readonly DependencyProperty IsAlertProperty =
            DependencyProperty.RegisterAttached("IsAlert", typeof(bool), typeof(AttachedProperties),
                new FrameworkPropertyMetadata(false,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static bool GetIsAlert(DependencyObject obj)
        {
            // The value is stored boxed, so it is unboxed here, and a null obj throws before any
            // lookup.
            return (bool)obj.GetValue(IsAlertProperty);
        }
        public static void SetIsAlert(DependencyObject obj, bool value)
        {
            obj.SetValue(IsAlertProperty, value);
        }
    }
}
