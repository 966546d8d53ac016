/*
 * Runs the older combined authentication and authorization login. The user can sign in with an ID
 * and password through CommandClient.AuthNAndAuthZ using a Network token, import a previously
 * issued activation file through CommandClient.ImportActivationFile, or switch to
 * OfflineAuthWindow to export a seed file. All three paths share the keys, IDs, auto-logout flag
 * and process name captured by the constructor. ExitCode stays -1 unless a path completes: it
 * becomes 0 for a successful sign-in or import and 1 when the offline export finished. Failures
 * show a message box and leave the window open for another try.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;
using System.IO;
using System;
using System.Runtime.Versioning;
using NorneTia;
using CommonUtil;


namespace Login
{
    /// <summary>
    ///     OldAuthNAndAuthZWindow.xaml の相互作用ロジック
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class OldAuthNAndAuthZWindow : Window
    {
        /// <summary>
        /// Captured once in the constructor and forwarded to CommandClient. _key is used only by
        /// the import path, and _serverUrl by sign-in and the offline window.
        /// </summary>
        private string _key;
        private string _serverUrl;
        private string _applicationId;
        private string _developerKey;
        private bool _autoLogoutOnExit;
        private string _processName;
        private string _deviceKey;

        /// <summary>
        /// 認証・認可ダイアログの終了のステータスを取得/設定します。
        /// <para>メソッドの返値となるステータスの相当値を設定されていると理解してください。</para>
        /// </summary>
        /// <see cref="NorneTia.Model.Command.CommandStatus"/>
        public int ExitCode { get; set; } = -1;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="key">一時キー</param>
        /// <param name="title">アプリケーションのタイトル</param>
        /// <param name="serverUrl">サーバーのURL</param>
        /// <param name="applicationId">アプリケーションID</param>
        /// <param name="developerKey">開発者キー</param>
        /// <param name="autoLogoutOnExit">終了時自動ログアウト機能</param>
        /// <param name="processName">終了を認識するプロセス名</param>
        /// <param name="deviceKey">デバイスキー</param>
        /// <param name="copyright">コピーライト</param>
        public OldAuthNAndAuthZWindow(string key, string title, string serverUrl, string applicationId, string developerKey, bool autoLogoutOnExit, string processName, string deviceKey, string copyright = "")
        {
            _key = key;
            _serverUrl = serverUrl;
            _applicationId = applicationId;
            _developerKey = developerKey;
            _autoLogoutOnExit = autoLogoutOnExit;
            _processName = processName;
            _deviceKey = deviceKey;
            InitializeComponent();

            // The title is shown as given, and OfflineAuthWindow later reads it back from this
            // label as its application name.
            lblAppName.Content = title;
            if (!copyright.IsEmpty())
            {
                this.copyright .Text = copyright;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            SystemLog.WriteInfo($@"[LoginWindow] {nameof(OnMouseLeftButtonDown)}() :");
            base.OnMouseLeftButtonDown(e);
            this.DragMove();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            DoAuth();
        }

        private void BtnImport_Click(object sender, EventArgs e)
        {
            var ofd = new OpenFileDialog()
            {
                Title = Login.Properties.Resources.CaptionImportingAuthorizationFiles,
                Filter = Login.Properties.Resources.CaptionFilterAuthorizationFiles
            };
            bool? result = ofd.ShowDialog();
            // Cancelling the file dialog returns without a message and leaves ExitCode unchanged.
            if (result == true)
            {
                string seedFileContent;
                // The whole selected file is read as text and passed as-is to the import call,
                // together with the temporary key.
                using (var st = ofd.OpenFile())
                using (StreamReader sr = new StreamReader(st))
                {
                    seedFileContent = sr.ReadToEnd();
                }
                var response = CommandClient.ImportActivationFile(_key, seedFileContent, _applicationId, _autoLogoutOnExit, _processName, _deviceKey, _developerKey);
                if (response.Status == NorneTia.Model.Command.CommandStatus.Succeed)
                {
                    MessageBox.Show(Login.Properties.Resources.MessageAuthorizationFileImported, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    // 0 is also the result of a successful online sign-in, so ExitCode alone does
                    // not tell an import from a password login.
                    ExitCode = 0;
                    this.Close();
                }
                else if (response.Status == NorneTia.Model.Command.CommandStatus.UsedActivationFile)
                {
                    // UsedActivationFile gets its own warning, and every other failure gets the generic
                    // import message. In both cases the window stays open.
                    MessageBox.Show(Login.Properties.Resources.MessageUsedActivationFile, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else
                {
                    MessageBox.Show(Login.Properties.Resources.MessageFailedImportAuthorizationFile, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            return;
        }

        private void TextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.DoAuth();
            }
            return;
        }

        /// <summary>
        /// 認可を行います。
        /// </summary>
        private void DoAuth()
        {
            // Only null or empty text is rejected here; trimming happens afterwards, when the
            // values are passed to AuthNAndAuthZ.
            if (string.IsNullOrEmpty(this.txtId.Text))
            {
                MessageBox.Show(Login.Properties.Resources.MessagePleaseEnterEmail, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrEmpty(this.txtPassword.Password))
            {
                MessageBox.Show(Login.Properties.Resources.MessagePleaseEnterPassword, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Network is the token type for this online path, where the offline export requests
            // Borrow.
            var response = CommandClient.AuthNAndAuthZ(this.txtId.Text.Trim(), txtPassword.Password.Trim(), _applicationId, _developerKey, NorneTia.TokenType.Network, _autoLogoutOnExit, _processName, _serverUrl, _deviceKey);
            if (response.Status == NorneTia.Model.Command.CommandStatus.Succeed)
            {
                ExitCode = 0;
                this.Close();
            }
            else
            {
                // On failure, the message returned in the response is shown with a fixed caption
                // instead of the resource title used by the other dialogs, and the window stays
                // open.
                MessageBox.Show(response.Message, "Pribedex Runtime", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ButtonMinimized_OnClick(object sender, RoutedEventArgs e)
        {
            SystemLog.WriteInfo($@"[LoginWindow] {nameof(ButtonMinimized_OnClick)}() :");
            this.WindowState = WindowState.Minimized;
        }

        private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
        {
            SystemLog.WriteInfo($@"[LoginWindow] {nameof(ButtonClose_OnClick)}() :");
            // Closing through this button leaves ExitCode at its current value, which is -1 unless
            // a path has already completed.
            this.Visibility = Visibility.Hidden;
            this.Close();
        }

        private void LinkOfflineAuth_Click(object sender, RequestNavigateEventArgs e)
        {
            // This window is hidden, not closed, while the offline dialog runs. It is shown again
            // if that dialog ends with any ExitCode other than 0.
            this.Hide();
            var offlineAuthWindow = new OfflineAuthWindow(this.lblAppName.Content.ToString() ?? string.Empty, _developerKey, _applicationId, _serverUrl, _deviceKey, this.copyright.Text);
            offlineAuthWindow.ShowDialog();
            if (offlineAuthWindow.ExitCode == 0)
            {
                // 1 tells the caller that a seed file was exported offline, rather than that a
                // login or import completed here.
                ExitCode = 1;
                this.Close();
            }
            else
            {
                this.Show();
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged from wherever this handler is attached, as the
            // OnMouseLeftButtonDown override also does.
            this.DragMove();
        }
    }
}
