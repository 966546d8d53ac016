/*
 * Runs the older authentication-only login. After checking that the ID and password are not empty,
 * it calls CommandClient.Authentication with the trimmed values, the server URL and the device
 * key. ExitCode is -1 until that call returns Succeed; it then becomes 0 and the window closes.
 * Any other status shows the response message and keeps the window open. Unlike the combined
 * window, this one has no application ID, developer key, import or offline path.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;
using NorneTia;
using CommonUtil;


namespace Login
{
    /// <summary>
    ///     OldAuthNWindow.xaml の相互作用ロジック
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class OldAuthNWindow : Window
    {
        /// <summary>
        /// 認証・認可ダイアログの終了のステータスを取得/設定します。
        /// <para>メソッドの返値となるステータスの相当値を設定されていると理解してください。</para>
        /// </summary>
        /// <see cref="NorneTia.Model.Command.CommandStatus"/>
        public int ExitCode { get; set; } = -1;

        /// <summary>
        /// These start as empty strings and are replaced by the constructor arguments.
        /// </summary>
        private string _serverUrl = string.Empty;
        private string _deviceKey = string.Empty;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="key">一時キー</param>
        /// <param name="title">アプリケーションのタイトル</param>
        /// <param name="serverUrl">サーバーのURL</param>
        /// <param name="deviceKey">デバイスキー</param>
        /// <param name="copyright">コピーライト</param>
        public OldAuthNWindow(string key, string title, string serverUrl, string deviceKey, string copyright = "")
        {
            if (key == string.Empty)
            {
                return;
            }
            _serverUrl = serverUrl;
            _deviceKey = deviceKey;
            InitializeComponent();

            lblAppName.Content = title;
            if (!copyright.IsEmpty())
            {
                this.copyright .Text = copyright;
            }
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            DoAuth();
        }

        private void TextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter runs the same check-and-authenticate step as the login button.
                DoAuth();
            }
            return;
        }

        /// <summary>
        /// 認証を行います。
        /// </summary>
        private void DoAuth()
        {
            // Checks run in order and only the first empty field is reported; trimming happens
            // only when the values are sent.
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
            var response = CommandClient.Authentication(this.txtId.Text.Trim(), txtPassword.Password.Trim(), _serverUrl, _deviceKey);
            if (response.Status == NorneTia.Model.Command.CommandStatus.Succeed)
            {
                ExitCode = 0;
                this.Close();
            }
            else
            {
                // Unlike the combined window, this error dialog uses the resource title as its
                // caption.
                MessageBox.Show(response.Message, Login.Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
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
            this.Visibility = Visibility.Hidden;
            // ExitCode is left unchanged, so closing this way reports -1 unless sign-in already
            // succeeded.
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the window be moved by dragging wherever this handler is attached.
            this.DragMove();
        }
    }
}
