/*
 * Edits the proxy the agent uses, either the Windows settings or an explicit host, port and
 * credentials. The constructor fills the form from TaltaTia.DraleTra.ReadProxyData. Saving
 * validates the explicit choice before passing everything to SaveProxyData, and the window closes
 * only after a successful save.
 */
using System.Runtime.Versioning;
using System.Windows;

namespace Console
{
    /// <summary>
    /// 接続設定: エージェントが使うプロキシ (ホスト名、ポート番号、資格情報) を保存する
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class ProxyWindow : Window
    {
        public ProxyWindow()
        {
            InitializeComponent();
            Title = Properties.Resources.CaptionProxySettings;
            rdoWindowsSettings.Content = Properties.Resources.CaptionUseWindowsSettings;
            rdoHostAndPort.Content = Properties.Resources.CaptionUseHostnameAndPortNumber;
            lblHostname.Text = Properties.Resources.CaptionHostname;
            lblPortNumber.Text = Properties.Resources.CaptionPortNumber;
            lblUsername.Text = Properties.Resources.CaptionUsername;
            lblPassword.Text = Properties.Resources.CaptionPassword;
            btnSave.Content = Properties.Resources.CaptionSetting;

            var proxy = TaltaTia.DraleTra.ReadProxyData();
            // With no stored data, or data that is not enabled, the Windows-settings option is
            // chosen; the text fields are still filled whenever data exists.
            rdoHostAndPort.IsChecked = proxy?.IsEnabled == true;
            rdoWindowsSettings.IsChecked = proxy?.IsEnabled != true;
            if (proxy != null)
            {
                txtHostname.Text = proxy.Host;
                // A port of zero or less is shown as an empty box rather than a number.
                txtPortNumber.Text = proxy.Port > 0 ? proxy.Port.ToString() : string.Empty;
                txtUsername.Text = proxy.User;
                txtPassword.Password = proxy.Password;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var isEnabled = rdoHostAndPort.IsChecked == true;
            // Stays -1 when the Windows option is chosen, because parsing and range checks run
            // only for the explicit host and port.
            var port = -1;
            string? error = null;
            // Checks stop at the first problem: empty host, empty port, non-numeric port, then the
            // range 1 to 65535. For example " 8080 " is trimmed to 8080 and passes, while "70000"
            // fails the range check.
            if (isEnabled)
            {
                if (string.IsNullOrWhiteSpace(txtHostname.Text))
                {
                    error = Properties.Resources.MessageEnterHostname;
                }
                else if (string.IsNullOrWhiteSpace(txtPortNumber.Text))
                {
                    error = Properties.Resources.MessageEnterPortNumber;
                }
                else if (!int.TryParse(txtPortNumber.Text.Trim(), out port))
                {
                    error = Properties.Resources.MessagePortNumberNumeric;
                }
                else if (port < 1 || port > 65535)
                {
                    error = Properties.Resources.MessagePortNumberLength;
                }
            }
            // Runs only when validation passed. The hostname and username are trimmed, but the
            // password is passed exactly as typed.
            if (error == null && !TaltaTia.DraleTra.SaveProxyData(isEnabled, txtHostname.Text.Trim(), port, txtUsername.Text.Trim(), txtPassword.Password))
            {
                error = Properties.Resources.MessageFailedSaveProxySettings;
            }
            if (error != null)
            {
                System.Windows.MessageBox.Show(error, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Close();
        }
    }
}
