/*
 * Declares internal navigation between logged-in and logged-out states, overlays, a log window and
 * modal views.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GarleRio.Service
{
    internal interface INavigatorService
    {
        void LoggedOut();
        void LoggedIn();
        /// <summary>
        /// The view type V must be a FrameworkElement with a parameterless constructor, so the
        /// service can create it and pair it with the view model.
        /// </summary>
        Task DisplayOverlay<V>(BaseViewModel viewModel) where V : FrameworkElement, new();
        void HideOverlay();
        void DisplayLogWindow();
        void ShowModal<V>(BaseViewModel viewModel) where V : FrameworkElement, new();
    }
}
