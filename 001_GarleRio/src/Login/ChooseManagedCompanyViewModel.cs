/*
 * Backs an overlay that lets the user pick one managed company from a supplied list. Select copies
 * the current selection into ChosenCompany and hides the overlay. Cancel hides it without setting
 * ChosenCompany, so a caller reading ChosenCompany after a cancel gets null.
 */
using System.Collections.Generic;
using System.Windows.Input;
using GarleRio.Service;
using GarleRio.Settings;

namespace GarleRio.Login
{
    public class ChooseManagedCompanyViewModel : ContainerViewModel
    {
        public ChooseManagedCompanyViewModel(IServiceResolver container, IEnumerable<ManagedCompany> companies) : 
            base(container)
        {
            SelectCommand = new CommandHandler(ChooseCompany, CanChooseCompany);
            CancelCommand = new CommandHandler(Dismiss);
            // The sequence is copied into a new list, so later changes to the caller's collection
            // do not reach it.
            ManagedCompanyList = new List<ManagedCompany>(companies);

            OnPropertyChanged(nameof(ManagedCompanyList));
        }

        public ICommand SelectCommand { get; }
        public ICommand CancelCommand { get; }
        public IList<ManagedCompany> ManagedCompanyList { get; }
        /// <summary>
        /// A plain auto-property with no change notification; Select is enabled only while it is
        /// non-null.
        /// </summary>
        public ManagedCompany SelectedCompany { get; set; }
        public ManagedCompany ChosenCompany { get; private set; }

        private void ChooseCompany()
        {
            ChosenCompany = SelectedCompany;
            Dismiss();
        }

        private bool CanChooseCompany()
        {
            return SelectedCompany != null;
        }

        private void Dismiss()
        {
            // Hiding goes through the navigator resolved from the container; both commands end
            // here.
            var navigator = Container.Resolve<INavigatorService>();
            navigator.HideOverlay();
        }
    }
}
