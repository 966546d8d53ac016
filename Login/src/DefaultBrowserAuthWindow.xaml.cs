/*
 * Runs a login through the user's default browser and a local callback. When the window first
 * renders, it makes an RSA key pair, adds status and the public key to the auth URL, and opens
 * that URL in the browser. It then waits on a loopback TCP listener for the browser's request,
 * whose query carries "before" (decrypted with the private key) and "after" (appended as is),
 * which together form Token. The browser gets a fixed HTML reply. Every path ends in Close, the
 * Closed handler stops the listener, and callers read Token and Cancel once the window has closed.
 */
using NorneTia;
using CommonUtil;
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;

namespace Login
{
    /// <summary>
    /// DefaultBrowserAuthWindow.xaml の相互作用ロジック
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class DefaultBrowserAuthWindow : Window
    {
        /// <summary>
        /// ログイン情報
        /// </summary>
        public string Token { get; set; } = string.Empty;
        /// <summary>
        /// ログインをキャンセルする場合はtrue
        /// </summary>
        public bool Cancel { get; set; } = true;
        /// <summary>
        /// サーバー
        /// </summary>
        TcpListener? _server = null;
        /// <summary>
        /// 認証用のURL
        /// </summary>
        string _displayUrl = string.Empty;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DefaultBrowserAuthWindow(string displayUrl)
        {
            // Cancel starts true, so closing the window before any callback arrives reports a
            // cancelled login; it is cleared only after the callback query parses.
            Cancel = true;
            // Going through Uri normalizes the address and throws UriFormatException on a relative
            // or malformed string, so the window is never built around an unusable URL.
            this._displayUrl = new Uri(displayUrl).AbsoluteUri;
            // The whole login flow starts from the first render, which means it runs only after
            // the window is on screen.
            ContentRendered += DefaultBrowserAuthWindow_ContentRendered;
            Closed += DefaultBrowserAuthWindow_Closed;
            InitializeComponent();

            try
            {
                // The image is looked up next to the entry assembly; if that location is
                // unavailable, the bare file name resolves against the working directory.
                var imagePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty, "loading_image.gif");
                this.uxProgress.Image = System.Drawing.Image.FromFile(imagePath);
            }
            catch (System.Exception ex)
            {
                // A missing or unreadable animation is only logged, and the login still proceeds
                // without it.
                SystemLog.WriteError(ex);
            }
        }

        private async void DefaultBrowserAuthWindow_ContentRendered(object? sender, EventArgs e)
        {
            // The private key stays in this local for the rest of the handler and is needed later
            // to decrypt "before"; the inner block keeps the public key limited to building the
            // URL.
            var b64privkey = string.Empty;
            {
                var b64pubkey = string.Empty;
                try
                {
                    FileUtil.GenerateRSAKeys(out b64pubkey, out b64privkey);
                }
                catch (Exception x)
                {
                    SystemLog.WriteError(x);
                    MessageBox.Show("暗号化の初期化に失敗しました。", Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Closing here happens before the listener exists, so the Closed handler has
                    // nothing to stop.
                    Close();
                    return;
                }
                // A URL with no query gets "?status=init&key=…". One that already has a query but
                // no status parameter gets "&status=init", plus the key only if "key=" is absent.
                // A URL that already has a status parameter is opened unchanged.
                if (this._displayUrl.Contains("?") == false)
                {
                    this._displayUrl += "?status=init";
                    this._displayUrl += "&key=" + Uri.EscapeDataString(b64pubkey);
                }
                else if (!this._displayUrl.Contains("?status") && !this._displayUrl.Contains("&status"))
                {
                    this._displayUrl += "&status=init";
                    if (!this._displayUrl.Contains("key="))
                    {
                        this._displayUrl += "&key=" + Uri.EscapeDataString(b64pubkey);
                    }
                }
                try
                {
                    // UseShellExecute hands the URL to the shell, which opens it in the default
                    // browser instead of treating it as an executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = this._displayUrl,
                        UseShellExecute = true
                    });
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // ブラウザが見つからない場合のエラーハンドリング
                    SystemLog.WriteError(ex);
                    MessageBox.Show("ブラウザがインストールされていません。", Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    return;
                }
                catch (System.Exception ex)
                {
                    SystemLog.WriteError(ex);
                    MessageBox.Show("ブラウザが使用できません。", Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    return;
                }
            }

            var responseValue = string.Empty;
            var tokenPrefix = string.Empty;
            var tokenSuffix = string.Empty;

            try
            {
                // The listener binds to loopback only, and the port is fixed, so the auth page
                // must redirect the browser to this exact port.
                var serverIp = System.Net.IPAddress.Parse("127.0.0.1");
                this._server = new TcpListener(serverIp, 57001);
                this._server.Start();

                // Only the first connection is accepted. Closing the window stops the listener,
                // which ends this wait with an exception that the outer catch logs.
                TcpClient client = await this._server.AcceptTcpClientAsync();
                NetworkStream stream = client.GetStream();
                byte[] bytes = new byte[2048];

                // A single read of up to 2048 bytes is treated as the request, and only its first
                // line is used.
                int i = await stream.ReadAsync(bytes, 0, bytes.Length);
                string data = System.Text.Encoding.ASCII.GetString(bytes, 0, i);

                try
                {
                    // For "GET /cb?before=X&after=Y HTTP/1.1", the second space-separated token is
                    // "/cb?before=X&after=Y" and the part after '?' is "before=X&after=Y". A
                    // request line without '?' throws IndexOutOfRangeException, which the catch
                    // below handles.
                    data = data.Split(new string[] { " " }, StringSplitOptions.None)[1].Split('?', StringSplitOptions.None)[1];
                    // ParseQueryString URL-decodes the values, so the encrypted prefix is handed
                    // on in its unescaped form.
                    var qscol = System.Web.HttpUtility.ParseQueryString(data);

                    tokenPrefix = qscol["before"] ?? string.Empty;
                    tokenSuffix = qscol["after"] ?? string.Empty;

                    // Cancel is cleared as soon as the query parses, even if the token parts later
                    // prove empty or undecryptable, in which case Token stays empty.
                    Cancel = false;
                }
                catch (Exception exception)
                {
                    SystemLog.WriteError(exception);
                    MessageBox.Show("Webサイトからの情報取得に失敗しました。", Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning here skips the reply to the browser; the outer finally still
                    // closes the window with Cancel left true.
                    return;
                }

                // The page reports success and closes itself after five seconds when the tab was
                // script-opened or has a single history entry; otherwise it asks the user to close
                // the tab by hand.
                string body = @"
<!DOCTYPE html>
<html lang=""ja"">
<head>
    <meta charset=""UTF-8"">
    <style>
        .container {
            text-align: center;
            margin-top: 200px;
            padding: 20px;
            border-radius: 8px;
            background-color: #f5f5f5;
        }
        .status {
            color: #666;
            font-size: 14px;
            margin-top: 10px;
        }
        .error {
            color: #ff4444;
            display: none;
            margin-top: 10px;
        }
    </style>
    <script>
        window.onload = function() {
            const statusElement = document.querySelector('.status');
            const errorElement = document.querySelector('.error');

            function updateStatus() {
                if (window.opener || window.history.length === 1) {
                    statusElement.textContent = '5秒後に自動的に閉じます。';
                    errorElement.style.display = 'none';
                } else {
                    statusElement.textContent = '';
                    errorElement.style.display = 'block';
                }
            }

            updateStatus();

            setTimeout(function() {
                if (window.opener || window.history.length === 1) {
                    window.close();
                }
            }, 5000);
        };
    </script>
</head>
<body>
    <div class=""container"">
        <h2>ログインが完了しました。</h2>
        <p class=""status"">読み込み中...</p>
        <p class=""error"">ブラウザの×ボタンを使用してタブを閉じてください。</p>
    </div>
</body>
</html>";

                //UTF-8の長さを取得
                string response = "HTTP/1.1 200 OK" + Environment.NewLine +
                    "Content-Type: text/html; charset=UTF-8" + Environment.NewLine +
                    "Content-Length: " + System.Text.Encoding.UTF8.GetByteCount(body) + Environment.NewLine + Environment.NewLine +
                    body;

                // Content-Length above is the UTF-8 byte count because the Japanese text has more
                // bytes than chars, and the whole response is encoded as UTF-8 so header and body
                // agree.
                byte[] bytesResponse = System.Text.Encoding.UTF8.GetBytes(response);
                await stream.WriteAsync(bytesResponse, 0, bytesResponse.Length);
                await stream.FlushAsync();
                await Task.Delay(200); // ブラウザに応答を届けるための待機時間
                client.Close();

                try
                {
                    // Both parts are required: Token is the decrypted "before" followed by "after"
                    // unchanged. If either part is empty, no decryption is attempted.
                    if (!tokenPrefix.IsEmpty() && !tokenSuffix.IsEmpty())
                    {
                        var tokenMiddle = FileUtil.RSADecrypt(tokenPrefix, b64privkey);
                        this.Token = tokenMiddle + tokenSuffix;
                    }
                    else
                    {
                        // Token stays empty here while Cancel is already false, so callers must
                        // check Token as well.
                        MessageBox.Show("Webサイトがブラウザログインに対応していません。", Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception exception)
                {
                    SystemLog.WriteError(exception);
                    MessageBox.Show("復号化に失敗しました。", Properties.Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception ex)
            {
                // Failures to start the listener, such as the port being taken, and failures while
                // accepting or writing end up here and are only logged.
                SystemLog.WriteError(ex);
            }
            finally
            {
                // Closing on every outcome lets the caller continue with whatever Token and Cancel
                // hold at this point.
                Close();
            }
        }

        /// <summary>
        /// Stops the listener whether the flow finished or the user closed the window early;
        /// clearing the field keeps a second stop from running.
        /// </summary>
        private void DefaultBrowserAuthWindow_Closed(object? sender, EventArgs e)
        {
            if (this._server != null)
            {
                try
                {
                    this._server.Stop();
                    this._server = null;
                }
                catch (Exception exception)
                {
                    SystemLog.WriteError(exception);
                }
            }
        }
    }
}
