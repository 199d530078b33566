/*
 * Declares a dialog service with three calls: ShowDialog is awaited and returns the WPF
 * MessageBoxResult, ShowInfo returns nothing, and DisplaySaveDialog returns a string.
 */
using GarleRio.UI;
using BrivaLin.Data;
using System.Threading.Tasks;
using System.Windows;

namespace GarleRio.Service
{
    public interface IMessageBoxService
    {
        Task<MessageBoxResult> ShowDialog(ResultMessage resMessage, MessageBoxButtons boxButtons);
        /// <summary>
        /// If the caller leaves out the button set, ShowInfo uses OK.
        /// </summary>
        void ShowInfo(ResultMessage resMessage, MessageBoxButtons boxButtons = MessageBoxButtons.OK);
        string DisplaySaveDialog(string title, string filter, string filename);
    }
}
