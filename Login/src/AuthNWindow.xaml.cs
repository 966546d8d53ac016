/*
 * Shows a simpler login window that only authenticates: embedded WebView2 sign-in, Firebase
 * custom-token exchange and server session creation, with no authorization step. ExitCode becomes
 * Succeed and the window closes only when session creation succeeds; other outcomes leave the
 * window open for another try.
 */
using System.Windows;
using System.Windows.Input;
using Login.Properties;
using NorneTia;
using NorneTia.Model.Command;
using CommonUtil;
using System.Runtime.Versioning;
using NorneTia.Model.Api;

namespace Login
{
    /// <summary>
    /// AuthNWindow.xaml の相互作用ロジック
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class AuthNWindow : Window
    {
        private readonly string _key;

        private readonly string _serverUrl;
        private readonly string _firebaseApiKey;
        private readonly string _deviceKey;
        private readonly string _displayUrl;
        private readonly string _redirectUrl;

        /// <summary>
        /// Starts at -1, so closing the window before a successful login reports -1.
        /// </summary>
        public int ExitCode { get; set; } = -1;

        public AuthNWindow(string key, string title, string serverUrl, string firebaseApiKey, string deviceKey, string displayUrl, string redirectUrl, string copyright = "")
        {
            _key = key;
            _serverUrl = serverUrl;
            _firebaseApiKey = firebaseApiKey;
            _deviceKey = deviceKey;
            _displayUrl = new Uri(displayUrl).AbsoluteUri;
            _redirectUrl = new Uri(redirectUrl).AbsoluteUri;

            InitializeComponent();
            lblAppName.Content = title;
            if (!copyright.IsEmpty())
            {
                this.copyright.Text = copyright;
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

        private void ButtonLogin_Click(object sender, RoutedEventArgs e)
        {
            DoOnlineAuth();
        }

        private void DoOnlineAuth()
        {
            // Same WebView2 handling as the combined window: close with None after a successful
            // install, otherwise stay open.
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

            // An empty token, from cancel or failure, returns silently with the window open and
            // ExitCode unchanged.
            if (string.IsNullOrEmpty(authWindow.Token)) { return; }

            try
            {
                FirebaseWebApi.Setup();
                ResponseSignInWithCustomToken response = FirebaseWebApi.SignInWithCustomToken(authWindow.Token, _firebaseApiKey, _serverUrl);
                if (response.Body is null || response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception($"Firebase auth failed: {response.StatusCode}");
                }

                string firebaseAccessToken = "Bearer " + response.Body.IdToken;
                string firebaseRefreshToken = response.Body.RefreshToken;
                DateTime tokenExpiration = DateTimeUtil.UtcNow().AddSeconds(response.Body.ExpiresIn);

                CommandResponseCreateSession responseCreateSession = CommandClient.CreateSession(firebaseAccessToken, response.Body.ExpiresIn, tokenExpiration, firebaseRefreshToken, _serverUrl, _deviceKey, _key);
                // A failed session stores its status without any message and leaves the window
                // open.
                if (responseCreateSession.Status != CommandStatus.Succeed)
                {
                    ExitCode = (int)responseCreateSession.Status;
                    return;
                }

                ExitCode = (int)CommandStatus.Succeed;
                Close();
            }
            catch (Exception e)
            {
                // Any exception, including a non-OK Firebase response, is logged and reported, but
                // ExitCode is left as it was, unlike the combined window, which sets -1.
                SystemLog.WriteError(e);
                MessageBox.Show(this, Properties.Resources.MessageAuthenticationFailed, Properties.Resources.MessageBoxTitle);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
