/*
 * Builds a borderless, draggable dialog that shows a title, a message, an icon and up to three
 * buttons, with button labels taken from the current language's translation table. A constructor
 * stores the texts, button set and message type in fields. Window_Loaded later pushes them into
 * the controls, hides the unused buttons and picks the icon. Every button click goes through
 * getButtonResult, which maps the clicked button's label back to a MessageBoxResult in dr and
 * closes the window, so callers read dr after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BrivaLin;
using BrivaLin.Data;
using static BrivaLin.Data.KPLib;
using BrivaLin.Translations;
using System.Windows.Media.Imaging;

namespace GarleRio.UI
{
    /// <summary>
    /// Interaction logic for frmMessageBox.xaml
    /// </summary>
    public partial class frmMessageBox : Window
    {

        private string ButtonResult = string.Empty;

        /// <summary>
        /// Uses the given title and message as they are, with no translation lookup, and unlike the
        /// ResultMessage constructor sets no button as IsCancel.
        /// </summary>
        internal frmMessageBox(string boxTitle, string boxMessage, MessageBoxButtons boxButtons, kpMessageType msgType)
        {
            this.InitializeComponent();
            translation = new Dictionary<string, string>();
            // Window_Loaded and getButtonResult index this table directly, so it must hold the OK,
            // CANCEL, YES and NO keys; a missing key throws KeyNotFoundException.
            translation = kpBridgeTranslation.translations[kpBridgeTranslation.GetLanguageKey()];

            fBoxTitle = boxTitle;
            fBoxMessage = boxMessage;
            fBoxButtons = boxButtons;
            fMsgType = msgType;
        }

        /// <summary>
        /// Translates Messages from result.
        /// Depending on the buttons OK, YesNoCancel, OKCancel or AbortRetryIgnore the matching button is set to IsCancel = True.
        /// </summary>
        /// <param name="resMessage"></param>
        /// <param name="boxButtons"></param>
        internal frmMessageBox(ResultMessage resMessage, MessageBoxButtons boxButtons)
        {
            this.InitializeComponent();

            // The buttons used in this dialog have CancelButton set to true. The problem
            // is, that only one button can have this property. So we have to set it correctly
            // for the given dialog. Reason: Escape on this dialog should behave like
            // <Cancel/X> -- NOT <OK> (default on Window)
            switch (boxButtons)
            {
                case MessageBoxButtons.OK:
                    // Escape clicks the IsCancel button, so it runs through button1_Click and
                    // getButtonResult; here the only button is labelled OK, so Escape yields OK.
                    button1.IsCancel = true;
                    break;
                case MessageBoxButtons.OKCancel:
                    // button2 will carry the CANCEL label, so Escape yields Cancel.
                    button2.IsCancel = true;
                    break;
                case MessageBoxButtons.YesNoCancel:
                    // In this layout the CANCEL label is on button3.
                    button3.IsCancel = true;
                    break;
                case MessageBoxButtons.AbortRetryIgnore:
                    // The only button shown is CANCEL, on button1.
                    button1.IsCancel = true;
                    break;
            }

            //fill translation
            translation = new Dictionary<string, string>();
            translation = kpBridgeTranslation.translations[kpBridgeTranslation.GetLanguageKey()];

            // Msg is used as a translation key; when it has no entry, the raw Msg text becomes the
            // title.
            if (!translation.TryGetValue(resMessage.Msg, out fBoxTitle))
            {
                fBoxTitle = resMessage.Msg;
            }

            fBoxButtons = boxButtons;
            fMsgType = resMessage.MsgType;

            // A translated MsgDesc wins; otherwise MsgData is shown, and the raw MsgDesc appears
            // only when MsgData is null. Example: MsgDesc "E1" with no entry and MsgData "timeout"
            // shows "timeout".
            if (!translation.TryGetValue(resMessage.MsgDesc, out fBoxMessage))
            {
                fBoxMessage = resMessage.MsgData ?? resMessage.MsgDesc;
            }
        }

        /// <summary>
        /// The messagebox-dialog result. By default "None"
        /// </summary>
        public MessageBoxResult dr = MessageBoxResult.None;

        private string fBoxTitle;
        private string fBoxMessage;
        private MessageBoxButtons fBoxButtons;
        private kpMessageType fMsgType;
        private Dictionary<string, string> translation;

        // returns buttonResult onClick of Button accordingly.
        private void getButtonResult(Button B)
        {
            // Compares the button's label with the translated texts in the order OK, CANCEL, YES,
            // NO, and the first equal text wins; a label that matches none leaves None.
            if (B.Content.ToString() == translation["OK"].ToString())
            {
                dr = MessageBoxResult.OK;
            }
            else if (B.Content.ToString() == translation["CANCEL"].ToString())
            {
                dr = MessageBoxResult.Cancel;
            }
            else if (B.Content.ToString() == translation["YES"].ToString())
            {
                dr = MessageBoxResult.Yes;
            }
            else if (B.Content.ToString() == translation["NO"].ToString())
            {
                dr = MessageBoxResult.No;
            }
            else
            {
                dr = MessageBoxResult.None;
            }
        }

        // Event Listners
        // Button 1 Click
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Button b1 = sender as Button;
            // sender is the clicked button, and its label decides dr before the window closes.
            getButtonResult(b1);
            Close();
        }
        // Button 2 Click
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            Button b2 = sender as Button;
            getButtonResult(b2);
            Close();
        }
        // Button 3 Click
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            Button b3 = sender as Button;
            getButtonResult(b3);
            Close();
        }
        // Window loads
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtTitle.Text = fBoxTitle;
            txtMessage.Text = fBoxMessage.ToString();

            // Set the respective button names for the given MessageBoxButtonDef
            switch (this.fBoxButtons)
            {
                case MessageBoxButtons.OK:
                    // Visibility.Hidden keeps the layout space of button2 and button3, so button1
                    // stays where it sits in the three-button layout.
                    button2.Visibility = Visibility.Hidden;
                    button3.Visibility = Visibility.Hidden;
                    button1.Content = translation["OK"].ToString();
                    break;
                case MessageBoxButtons.OKCancel:
                    button3.Visibility = Visibility.Hidden;
                    button1.Content = translation["OK"].ToString();
                    button2.Content = translation["CANCEL"].ToString();
                    break;
                case MessageBoxButtons.YesNo:
                    button3.Visibility = Visibility.Hidden;
                    button1.Content = translation["YES"].ToString();
                    button2.Content = translation["NO"].ToString();
                    break;
                case MessageBoxButtons.YesNoCancel:
                    button1.Content = translation["YES"].ToString();
                    button2.Content = translation["NO"].ToString();
                    button3.Content = translation["CANCEL"].ToString();
                    break;
                case MessageBoxButtons.AbortRetryIgnore:
                    // MessageBoxResult has no Abort, Retry or Ignore, so this set shows one CANCEL
                    // button, or the modal box could not be closed.
                    button2.Visibility = Visibility.Hidden;
                    button3.Visibility = Visibility.Hidden;
                    button1.Content = translation["CANCEL"].ToString();
                    break;
                default:
                    break;
            }

            // Only Information, Question and Error get an icon; any other message type leaves the
            // image empty.
            switch (fMsgType)
            {
                case kpMessageType.Information:
                    picImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/information_32.png", UriKind.RelativeOrAbsolute));
                    break;
                case kpMessageType.Question:
                    picImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/question_32.png", UriKind.RelativeOrAbsolute));
                    break;
                case kpMessageType.Error:
                    picImage.Source = new BitmapImage(new Uri("pack://application:,,,/images/error_32.png", UriKind.RelativeOrAbsolute));
                    break;
            }
        }

        // Window mousedown event allowing dragability
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // With WindowStyle None there is no title bar, so dragging the body moves the window;
            // DragMove needs the left button held down, hence the check.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
    }
}
