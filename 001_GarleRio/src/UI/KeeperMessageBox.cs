/*
 * Shows frmMessageBox dialogs and a log save dialog for the client, with BoxParent as the window
 * the dialogs attach to. ShowInfo and ShowDialog both go through Show, which runs the modal dialog
 * on the application's UI dispatcher and hands back the button result. ShowInfo drops the returned
 * task, so its caller does not wait for the dialog to close.
 */
using GarleRio.Service;
using BrivaLin;
using BrivaLin.Data;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace GarleRio.UI
{
    public class KeeperMessageBox : IMessageBoxService
    {
        public KeeperMessageBox(Window boxParent)
        {
            BoxParent = boxParent;
        }

        #region Public Methods
        /// <summary>
        /// Shows information about a given KeeperMessage
        /// </summary>
        /// <param name="resMessage"></param>
        /// <param name="boxButtons"></param>
        public void ShowInfo(ResultMessage resMessage, MessageBoxButtons boxButtons)
        {
            Show(resMessage, boxButtons);
        }

        /// <summary>
        /// opens a messagebox and returns a MessageboxResult as Task
        /// </summary>
        /// <param name="resMessage"></param>
        /// <param name="boxButtons"></param>
        /// <returns></returns>
        public Task<MessageBoxResult> ShowDialog(ResultMessage resMessage, MessageBoxButtons boxButtons)
        {
            return Show(resMessage, boxButtons);
        }

        private async Task<MessageBoxResult> Show(ResultMessage resMessage, MessageBoxButtons boxButtons)
        {
            MessageBoxResult dr = MessageBoxResult.None;

            // BeginInvoke queues the work on the UI thread, and the await completes only after the
            // callback has run, including the blocking ShowDialog, so dr holds the clicked result
            // when it is returned.
            await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var dc = new frmMessageBox(resMessage, boxButtons);

                // A minimized parent is not used as the owner; in that case the dialog is centered
                // on the screen instead.
                if (BoxParent.WindowState != System.Windows.WindowState.Minimized)
                {
                    dc.Owner = BoxParent;
                    dc.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dc.ShowDialog();
                }
                else
                {
                    dc.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    dc.Owner = null;
                    dc.ShowDialog();
                }

                dr = dc.dr;
                dc.Close();
            }));
            return await Task.FromResult(dr);
        }

        /// <summary>
        /// Save the bridge log to a file.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="filter"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public string DisplaySaveDialog(string title, string filter, string filename)
        {
            // Returns null when the user cancels; the dialog starts with the given name, filter
            // and title.
            string fileName = null;
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = filename;
            saveFileDialog.Filter = filter;
            saveFileDialog.Title = title;
            if (saveFileDialog.ShowDialog() == true)
                fileName = saveFileDialog.FileName;

            return fileName;
        }

        public Window BoxParent { get; set; }
        #endregion Public Methods
    }
}
