/*
 * Shows a login window that lets the user authenticate and get authorization by one of several
 * routes: online sign-in through an embedded WebView2 or the default browser, an offline dialog,
 * importing an activation file, or a trial. Each route records its outcome in ExitCode and closes
 * the window only on success, so a failed attempt leaves the window open for another try. Online
 * sign-in trades the token returned by the auth window for Firebase tokens, creates a server
 * session with them, then requests authorization for the application using that session's id. The
 * browser choice is saved to the user config INI file and read back when the window is built.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Login.Properties;
using NorneTia;
using NorneTia.Model.Command;
using CommonUtil;
using System.Runtime.Versioning;
using System.Timers;
using NorneTia.Model.Api;

namespace Login
{
    /// <summary>
    /// AuthNAndAuthZWindow.xaml の相互作用ロジック
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class AuthNAndAuthZWindow : Window
    {
        /// <summary>
        /// Passed unchanged to ImportActivationFile, UseTrial and CreateSession.
        /// </summary>
        private readonly string _key;

        private readonly string _serverUrl;
        private readonly string _applicationId;
        private readonly string _developerKey;
        private readonly bool _autoLogoutOnExit;
        private readonly string _processName;
        private readonly string _firebaseApiKey;
        private readonly string _deviceKey;
        private readonly string _displayUrl;
        private readonly string _redirectUrl;
        private readonly string _trialFilePath;

        /// <summary>
        /// Holds CommandStatus values cast to int, -1 for cancel or unknown error, and 1 after a
        /// successful offline login; it keeps None if the window is closed before any route sets
        /// it.
        /// </summary>
        public int ExitCode { get; set; } = (int)CommandStatus.None;

        public AuthNAndAuthZWindow(string key, string title, string serverUrl, string applicationId, string developerKey, bool autoLogoutOnExit, string processName, string trialFilePath, string firebaseApiKey, string deviceKey, string displayUrl, string redirectUrl, string copyright = "")
        {
            _key = key;
            _serverUrl = serverUrl;
            _applicationId = applicationId;
            _developerKey = developerKey;
            _autoLogoutOnExit = autoLogoutOnExit;
            _processName = processName;
            _trialFilePath = trialFilePath;
            _firebaseApiKey = firebaseApiKey;
            _deviceKey = deviceKey;
            // Parsing through Uri normalizes both URLs to absolute form and throws for relative or
            // malformed input, so construction fails before any UI is built.
            _displayUrl = new Uri(displayUrl).AbsoluteUri;
            _redirectUrl = new Uri(redirectUrl).AbsoluteUri;

            InitializeComponent();
            lblAppName.Content = title;
            if (!copyright.IsEmpty())
            {
                this.copyright.Text = copyright;
            }

            // Runs after InitializeComponent because it sets the named controls.
            ConfigControl();
        }


        private void ConfigControl()
        {
            // The offline column always takes space; the trial column collapses to width 0 unless
            // the trial file exists.
            if(File.Exists(_trialFilePath))
            {
                offlinePanel.Width = new GridLength(1, GridUnitType.Star);
                trialPanel.Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                offlinePanel.Width = new GridLength(1, GridUnitType.Star);
                trialPanel.Width = new GridLength(0);
            }

            // The stored value is compared after ToLower, so "True" also counts; a missing value
            // reads as "" and unchecks the box, and a read failure is only logged, leaving the
            // XAML default.
            try
            {
                var userConfig = new IniFile(Const.UserConfigFile, null, true);
                if (userConfig.GetValue(Const.SecSystem, Const.UseDefaultBrowser, "").ToLower() == "true")
                {
                    useDefaultBrowserCheckBox.IsChecked = true;
                }
                else
                {
                    useDefaultBrowserCheckBox.IsChecked = false;
                }
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
            }
        }

        private void ButtonMinimized_OnClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Hidden;
            Close();
        }

        private void ButtonOnlineAuth_OnClick(object sender, RoutedEventArgs e)
        {
            DoOnlineAuth();
        }

        private void ButtonOfflineAuth_OnClick(object sender, RoutedEventArgs e)
        {
            // The modal offline dialog runs while this window is hidden; its ExitCode 0 maps to 1
            // here and closes, any other value maps to -1 and shows this window again.
            Hide();
            var offlineAuthWindow = new OfflineAuthWindow(lblAppName.Content.ToString() ?? string.Empty, _developerKey, _applicationId, _serverUrl, _deviceKey, copyright.Text);
            offlineAuthWindow.ShowDialog();
            if(offlineAuthWindow.ExitCode == 0)
            {
                ExitCode = 1;
                Close();
            }
            else
            {
                ExitCode = -1;
                Show();
            }
        }

        private void ButtonImportFile_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancelling the picker sets -1; otherwise the whole file is read as text and handed
            // to ImportActivationFile, and only Succeed closes the window, while
            // UsedActivationFile and other failures show a warning and keep it open with the
            // status stored.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog { Title = Properties.Resources.CaptionImportingAuthorizationFiles, Filter = Properties.Resources.CaptionFilterAuthorizationFiles };
            if (openFileDialog.ShowDialog() == true)
            {
                string importFileText;
                using (var stream = openFileDialog.OpenFile())
                using (var streamReader = new StreamReader(stream))
                {
                    importFileText = streamReader.ReadToEnd();
                }

                var response = CommandClient.ImportActivationFile(_key, importFileText, _applicationId, _autoLogoutOnExit, _processName, _deviceKey, _developerKey);
                if (response.Status == CommandStatus.Succeed)
                {
                    MessageBox.Show(Properties.Resources.MessageAuthorizationFileImported, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    ExitCode = (int)CommandStatus.Succeed;
                    Close();
                }
                else if (response.Status == CommandStatus.UsedActivationFile)
                {
                    ExitCode = (int)response.Status;
                    MessageBox.Show(Properties.Resources.MessageUsedActivationFile, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    ExitCode = (int)response.Status;
                    MessageBox.Show(Properties.Resources.MessageFailedImportAuthorizationFile, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                ExitCode = -1;
            }
        }

        private void ButtonTrial_Click(object sender, RoutedEventArgs e)
        {
            // On failure the status is stored and the window stays open with no message shown
            // here.
            var status = TrialUtil.UseTrial(_key, _trialFilePath, _applicationId, _autoLogoutOnExit, _processName, _serverUrl, _deviceKey);
            if (status == CommandStatus.Succeed)
            {
                ExitCode = (int)CommandStatus.Succeed;
                Close();
            }
            else
            {
                ExitCode = (int)status;
            }
        }

        private void DoOnlineAuth()
        {
            // An indeterminate (null) check box counts as unchecked, which selects the embedded
            // WebView path.
            var isUseDefaultBrowser = useDefaultBrowserCheckBox.IsChecked ?? false;
            var token = string.Empty;
            var isCanceled = false;

            if (isUseDefaultBrowser)
            {
                var authWindow = new DefaultBrowserAuthWindow(_displayUrl);
                authWindow.ShowDialog();
                token = authWindow.Token;
                isCanceled = authWindow.Cancel;
            }
            else
            {
                // When WebView2 is missing an install is attempted; after a successful install
                // ExitCode is None and the window closes, while a failed install returns with the
                // window open and ExitCode unchanged.
                if (!WebView2Checker.CheckInstalled())
                {
                    if (WebView2Checker.Install())
                    {
                        ExitCode = (int)CommandStatus.None; // Let start.bat retry
                        Close();
                    }
                    return;
                }
                var authWindow = new WebViewAuthWindow(_displayUrl, _redirectUrl);
                authWindow.ShowDialog();
                token = authWindow.Token;
                isCanceled = authWindow.Cancel;
            }

            // No token means no sign-in: a user cancel gives -1, anything else Unauthorized, and
            // the window stays open either way.
            if (string.IsNullOrEmpty(token))
            {
                if (isCanceled)
                {
                    ExitCode = -1; // User cancel
                    return;
                }
                ExitCode = (int)CommandStatus.Unauthorized; // Unknown error
                return;
            }

            try
            {
                FirebaseWebApi.Setup();
                ResponseSignInWithCustomToken response = FirebaseWebApi.SignInWithCustomToken(token, _firebaseApiKey, _serverUrl);
                // A non-OK status or empty body is thrown into the general catch below, so it ends
                // with the authentication-failed message and -1.
                if (response.Body is null || response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception($"Firebase auth failed: {response.StatusCode}");
                }

                // The ID token is passed to CreateSession with a "Bearer " prefix; the expiry goes
                // both as seconds and as an absolute UTC time, e.g. ExpiresIn 3600 gives now plus
                // one hour.
                string firebaseAccessToken = "Bearer " + response.Body.IdToken;
                string firebaseRefreshToken = response.Body.RefreshToken;
                DateTime tokenExpiration = DateTimeUtil.UtcNow().AddSeconds(response.Body.ExpiresIn);

                CommandResponseCreateSession responseCreateSession = CommandClient.CreateSession(firebaseAccessToken, response.Body.ExpiresIn, tokenExpiration, firebaseRefreshToken, _serverUrl, _deviceKey, _key);
                if (responseCreateSession.Status != CommandStatus.Succeed)
                {
                    ExitCode = (int)responseCreateSession.Status;
                    MessageBox.Show(responseCreateSession.Message, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Authorization uses the session id just created with TokenType.Network; each
                // failing step shows the server's message and stores its status without closing.
                CommandResponseAuthorization responseAuthorization = CommandClient.Authorization(responseCreateSession.Session.SessionId, _applicationId, _developerKey, TokenType.Network, _autoLogoutOnExit, _processName, _deviceKey, _serverUrl);
                if (responseAuthorization.Status != CommandStatus.Succeed)
                {
                    ExitCode = (int)responseAuthorization.Status;
                    MessageBox.Show(responseAuthorization.Message, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ExitCode = (int)CommandStatus.Succeed;
                Close();

            }
            catch (AggregateException e)
            {
                // The outer exception and each of its inner exceptions are logged separately
                // before the generic message is shown.
                SystemLog.WriteError(e);
                foreach (var innerException in e.InnerExceptions)
                {
                    SystemLog.WriteError(innerException);
                }
                MessageBox.Show(this, Properties.Resources.MessageAuthenticationFailed, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                ExitCode = -1; // Unknown error
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
                MessageBox.Show(this, Properties.Resources.MessageAuthenticationFailed, Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                ExitCode = -1; // Unknown error
            }
        }

        /// <summary>
        /// Each toggle writes the choice to the user config at once, so the next window reads it
        /// back in ConfigControl.
        /// </summary>
        private void UseDefaultBrowserCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var userConfig = new IniFile(Const.UserConfigFile, null, true);
            userConfig.SetValue(Const.SecSystem, Const.UseDefaultBrowser, "true", true);
        }

        private void UseDefaultBrowserCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var userConfig = new IniFile(Const.UserConfigFile, null, true);
            userConfig.SetValue(Const.SecSystem, Const.UseDefaultBrowser, "false", true);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the left button anywhere on the window starts moving it.
            DragMove();
        }
    }
}
