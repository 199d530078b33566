/*
 * Overlay for picking one BridgeSeat from a list copied at construction. Apply stores the current
 * selection in ChosenBridge and closes the overlay. Cancel closes it without touching
 * ChosenBridge, so ChosenBridge stays null unless Apply was used.
 */
using GarleRio.Service;
using BrivaLin;
using BrivaLin.Api;
using BrivaLin.Data;
using BrivaLin.Translations;
using KeeperSecurity.Configuration;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace GarleRio.Login
{
    public class RegisterBridgeViewModel : ContainerViewModel
    {
        public RegisterBridgeViewModel(IServiceResolver container, IEnumerable<BridgeSeat> bridges) : base (container)
        {
            ApplyCommand = new CommandHandler(ChooseBridge, CanChooseBridge);
            CancelCommand = new CommandHandler(Dismiss);
            BridgeList = new List<BridgeSeat>(bridges);
            OnPropertyChanged("BridgeList");
        }

        public ICommand ApplyCommand { get; }

        public ICommand CancelCommand { get; }


        public IList<BridgeSeat> BridgeList { get; }

        public BridgeSeat SelectedBridge { get; set; }

        public BridgeSeat ChosenBridge { get; private set; }
        
        #region Command Methods

        private void ChooseBridge()
        {

            ChosenBridge = SelectedBridge;

            Dismiss();
        }

        private bool CanChooseBridge()
        {
            // Apply stays disabled until a row is selected.
            return SelectedBridge != null;
        }

        private void Dismiss()
        {
            Container.Resolve<INavigatorService>().HideOverlay();
        }

        #endregion
    }

}
