/*
 * Collects a user's ID, password, company name and user name, asks for an expiry date in a modal
 * dialog, requests a seed file from CommandClient.ExportSeedFile with a Borrow token type, and
 * writes the returned content to a file the user picks. The four input properties read straight
 * from the XAML controls, and Password follows whichever password box the reveal checkbox
 * currently shows. ExitCode starts at -1 and becomes 0 only after the content has been written and
 * the saved message shown, so a caller can tell a completed export from a cancel or a close.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using NorneTia;
using NorneTia.Model.Command;
using CommonUtil;

namespace Login
{
    /// <summary>
    ///     OfflineAuthWindow.xaml の相互作用ロジック
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class OfflineAuthWindow : Window
    {
        /// <summary>
        /// Supplied by the constructor and forwarded unchanged to ExportSeedFile when the export
        /// runs.
        /// </summary>
        private string _developerKey;
        private string _applicationId;
        public string ServerUrl;
        private string _deviceKey;
        public int ExitCode { get;  set; }

        public string Id
        {
            get => this.txtId.Text;
            protected set => this.txtId.Text = value;
        }

        public string Password
        {
            // The setter always writes the PasswordBox, even while the plain TextBox is the one
            // shown and read.
            get => this.revealModeCheckBox.IsChecked == true ? this.PasswordVisible.Text : this.txtPassword.Password;
            protected set => this.txtPassword.Password = value;
        }

        public string CompanyName
        {
            get => this.txtCompanyName.Text;
            protected set => this.txtCompanyName.Text = value;
        }

        public string UserName
        {
            get => this.txtUserName.Text;
            protected set => this.txtUserName.Text = value;
        }

        public OfflineAuthWindow(string applicationName, string developerKey, string applicationId, string serverUrl, string deviceKey, string copyright = "")
        {
            this.InitializeComponent();

            // A null or empty applicationName leaves the label with an empty string rather than
            // null.
            this.lblAppName.Content = !string.IsNullOrEmpty(applicationName) ? applicationName : string.Empty;
            _developerKey = developerKey;
            _applicationId = applicationId;
            ServerUrl = serverUrl;
            _deviceKey = deviceKey;
            if (!copyright.IsEmpty())
            {
                this.copyright .Text= copyright;
            }

            // -1 remains the result on every path except a successful save, including validation
            // failures, cancelled dialogs and closing the window.
            ExitCode = -1;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            SystemLog.WriteInfo($@"[LoginWindow] {nameof(OnMouseLeftButtonDown)}() :");
            base.OnMouseLeftButtonDown(e);
            // DragMove lets the user move the window by dragging anywhere that reaches this
            // override.
            this.DragMove();
        }

        private void BtnSaveFile_Click(object sender, RoutedEventArgs e)
        {
            SaveFile();
        }

        private void TextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Enter in any text box wired to this handler runs the same export as the save button.
            if (e.Key == Key.Enter)
            {
                this.SaveFile();
            }
            return;
        }

        private void SaveFile()
        {
            // Fields are checked in the order ID, password, company name, user name, and only the
            // first empty one is reported before returning. These checks use the untrimmed text,
            // and the ID and password are trimmed only when they are sent.
            try
            {
                if (string.IsNullOrEmpty(this.Id))
                {
                    MessageBox.Show(this, Login.Properties.Resources.MessagePleaseEnterEmail, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(this.Password))
                {
                    MessageBox.Show(this, Login.Properties.Resources.MessagePleaseEnterPassword, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(this.CompanyName))
                {
                    MessageBox.Show(this, Login.Properties.Resources.MessagePleaseEnterCompanyName, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (string.IsNullOrEmpty(this.UserName))
                {
                    MessageBox.Show(this, Login.Properties.Resources.MessagePleaseEnterUserName, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Company and user names go to ExportSeedFile as metadata under fixed keys and,
                // unlike the ID and password, are not trimmed.
                var metadata = new Dictionary<string, string>
                {
                    ["CompanyName"] = this.CompanyName,
                    ["UserName"] = this.UserName
                };
                // The expiry date comes from this owned modal dialog. Any result other than true,
                // whether false or null, abandons the export without showing the failure message.
                var standaloneWindow = new Melvania.StandaloneWindow()
                {
                    Owner = this
                };
                var dialogResult = standaloneWindow.ShowDialog();
                if (dialogResult != true)
                {
                    return;
                }
                // The expiry is converted to UTC for the request, while the saved message later
                // shows the unconverted value.
                CommandResponseExportSeedFile response = CommandClient.ExportSeedFile(_applicationId, _developerKey, NorneTia.TokenType.Borrow, this.Id.Trim(), this.Password.Trim(), _deviceKey, standaloneWindow.ExpireDate.ToUniversalTime(), metadata);
                // A status other than Succeed, or empty content, skips this block and falls
                // through to the generic failure message after the catch.
                if (response.Status == CommandStatus.Succeed && response.Content.IsEmpty() == false)
                {
                    string temporaryFile;
                    // The suggested file name is the trimmed ID plus ".seed", so "user1" becomes
                    // "user1.seed". Cancelling this dialog returns without any message and leaves
                    // ExitCode at -1.
                    using (var sfd = new System.Windows.Forms.SaveFileDialog())
                    {
                        sfd.Title = Login.Properties.Resources.CaptionSaveActivationFile;
                        sfd.FileName = this.Id.Trim() + ".seed";
                        sfd.Filter = Login.Properties.Resources.CaptionFilterSeedFiles;

                        if ((System.Windows.Forms.DialogResult.OK == sfd.ShowDialog()))
                        {
                            temporaryFile = sfd.FileName;
                        }
                        else { return; }
                    }
                    if (string.IsNullOrEmpty(temporaryFile) == false)
                    {
                        // This StreamWriter constructor creates or overwrites the chosen file and
                        // writes the content in its default UTF-8 encoding.
                        using (var streamWriter = new StreamWriter(temporaryFile))
                        {
                            streamWriter.Write(response.Content);
                        }
                        response.Status = CommandStatus.FileAuth;
                    }
                    // The expiry date is formatted with the invariant short date pattern, which
                    // gives MM/dd/yyyy order regardless of the user's locale.
                    MessageBox.Show(Login.Properties.Resources.MessageFileSaved.Build(new string[] { standaloneWindow.ExpireDate.ToString("d", System.Globalization.CultureInfo.InvariantCulture) }), Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    ExitCode = 0;
                    // ExitCode is set before Close so the owner reads 0 once ShowDialog returns.
                    this.Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the validation dialogs through the file write, is logged and
                // then falls through to the failure message below.
                SystemLog.WriteError(ex);
            }
            MessageBox.Show(Login.Properties.Resources.MessageFileCreationFailed, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ButtonMinimized_OnClick(object sender, RoutedEventArgs e)
        {
            SystemLog.WriteInfo($@"[LoginWindow] {nameof(ButtonMinimized_OnClick)}() :");
            this.WindowState = WindowState.Minimized;
        }

        private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
        {
            SystemLog.WriteInfo($@"[LoginWindow] {nameof(ButtonClose_OnClick)}() :");
            // ExitCode is not touched, so closing here reports -1 to whoever opened the window.
            this.Visibility = Visibility.Hidden;
            this.Close();
        }

        /// <summary>
        /// Swaps which box is visible and copies the text into it. Password reads the box that is
        /// shown.
        /// </summary>
        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (this.revealModeCheckBox.IsChecked == true)
            {
                this.PasswordVisible.Visibility = Visibility.Visible;
                this.txtPassword.Visibility = Visibility.Hidden;
                this.PasswordVisible.Text = this.txtPassword.Password;
            }
            else
            {
                this.PasswordVisible.Visibility = Visibility.Hidden;
                this.txtPassword.Visibility = Visibility.Visible;
                this.txtPassword.Password = this.PasswordVisible.Text;
            }
        }
    }
}
