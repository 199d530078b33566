/*
 * Holds the element shown in the main window's overlay; setting OverlayContent always raises a
 * change notification, even when the same element is assigned again.
 */
using System.Windows;

namespace GarleRio.ViewModel
{
    public class MainWindowViewModel : BaseViewModel
    {
        private FrameworkElement _overlayContent;

        /// <summary>
        /// Given FrameworkElement gets shown in the overlay.
        /// </summary>
        public FrameworkElement OverlayContent
        {
            get => _overlayContent;
            set
            {
                _overlayContent = value;
                OnPropertyChanged(nameof(OverlayContent));
            }
        }
    }
}
