/*
 * Code-behind for a login form, plus a small settings record kept as JSON. The form copies the
 * password box text into a data context that implements IPassword, toggles an endpoint settings
 * panel, and focuses the first field still needing input when it loads. LocalSettings is saved and
 * loaded with DataContractJsonSerializer in the bridge data folder. Both helpers swallow every
 * exception, so a save reports failure as false and a load returns defaults.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

using BrivaLin;
using BrivaLin.Api;
using BrivaLin.Data;
using static BrivaLin.Data.KPLib;

namespace GarleRio.Login
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : UserControl
    {
        public Login()
        {
            InitializeComponent();
            // The endpoint panel starts hidden and is shown only by the settings button.
            this.endpointConfig.Visibility = Visibility.Hidden;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be data-bound, so the text is pushed by hand; a context
            // without IPassword receives nothing.
            if (this.DataContext is Controls.IPassword passwordViewModel)
            {
               if (sender == this.passwordBox)
                {
                    passwordViewModel.Password = passwordBox.Password;
                }
            }
        }

        #region Service address panel

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            this.endpointConfig.Visibility = Visibility.Visible;
        }


        private void CloseSettings_Click(object sender, RoutedEventArgs e)
        {
            this.endpointConfig.Visibility = Visibility.Hidden;
        }

        #endregion

        private void Login_Loaded(object sender, RoutedEventArgs e)
        {
            // The host box gets focus only when OpenLDAP is on and no host is set; otherwise the
            // name box or the password box gets it.
            if (this.DataContext is LoginViewModel viewModel)
            {
                if (viewModel.OpenLDAP && string.IsNullOrEmpty(viewModel.DomainHost))
                {
                    this.hostBox.Focus();
                }
                else if (string.IsNullOrEmpty(viewModel.UserName))
                {
                    this.nameBox.Focus();
                }
                else
                {
                    this.passwordBox.Focus();
                }
            }
        }
    }



    [DataContract]
    class LocalSettings
    {
        /// <summary>
        /// Built once when the class is first used, from the bridge data folder setting.
        /// </summary>
        private static readonly string LocalSettingsFileName = System.IO.Path.Combine(BrivaLin.Settings.BridgeDataFolder, "KeeperLocalSettings.json");

        public LocalSettings()
        {
            // The deserializer does not run this constructor, so members missing from a file come
            // back as type defaults: for example, UseGC is false.
            SSL = false;
            UseGC = true;
            UserName = "";
            EndpointOverride = null;
        }

        [DataMember(Name = "SSL")]
        public bool SSL { get; set; }

        [DataMember(Name = "UseGC")]
        public bool UseGC { get; set; }

        [DataMember(Name = "DomainHost")]
        public string DomainHost { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a null name or override is left out of the file, and so is
        /// a zero CertificateIssueLevel.
        /// </summary>
        [DataMember(Name = "UserName", EmitDefaultValue = false)]
        public string UserName { get; set; }

        [DataMember(Name = "EndpointOverride", EmitDefaultValue = false)]
        public string EndpointOverride { get; set; }

        [DataMember(Name = "CertificateIssueLevel", EmitDefaultValue = false)]
        public int CertificateIssueLevel { get; set; }

        public static bool WriteSettings(LocalSettings locSettings)
        {
            try
            {


                // FileMode.Create replaces any existing contents. Any exception, such as a missing
                // folder, makes the method return false.
                using (FileStream fs = File.Open(LocalSettingsFileName, FileMode.Create, FileAccess.Write))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LocalSettings), ApiCommands.JsonSerializationSettings);

                    serializer.WriteObject(fs, locSettings);
                }
                return (true);
            }
            catch { }
            return (false);
        }

        public static LocalSettings ReadSettings()
        {
            try
            {
                if (File.Exists(LocalSettingsFileName))
                {
                    using (FileStream fs = File.OpenRead(LocalSettingsFileName))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(LocalSettings), ApiCommands.JsonSerializationSettings);

                        // A malformed file is handled like a missing one: the exception is
                        // swallowed and defaults are returned.
                        return ((LocalSettings)serializer.ReadObject(fs));
                    }
                }
            }
            catch { }
            return (new LocalSettings());
        }
    }
}
