using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using NorneTia;
using CommonUtil;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Login
{
    /// <summary>
    /// Controller of the WebView2 browser control.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WebView2Controller
    {
        /// <summary>
        /// Web browser control and related elements.
        /// </summary>
        private readonly WebView2 _webView2 = new WebView2();

        /// <summary>
        /// These properties are read only when the core browser is created, so they must be set in
        /// Initialized, which fires before that.
        /// </summary>
        private readonly CoreWebView2CreationProperties _coreWebView2CreationProperties =
            new CoreWebView2CreationProperties();

        public WebView2Controller()
        {
            _webView2.Initialized += WebView2Initialized;
            _webView2.CoreWebView2InitializationCompleted += CoreWebView2Initialization;
        }

        // execute just before Web browser control is created.
        private void WebView2Initialized(object? sender, EventArgs e)
        {
            try
            {
                // User data goes to "PribedexWebView" under the roaming AppData folder, unless the
                // user config names a BrowserExecutableFolder.
                var defaultUserFolder =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "PribedexWebView");

                // check BrowserExecutableFolder
                if (File.Exists(Const.UserConfigFile))
                {
                    var userIni = new IniFile(Const.UserConfigFile);
                    var browserExecutableFolder = userIni.GetValue(Const.SecSystem,
                        Const.BrowserExecutableFolder, "");
                    if (!browserExecutableFolder.IsEmpty())
                    {
                        defaultUserFolder = Path.Combine(browserExecutableFolder, "PribedexWebView");
                    }
                }

                // On any error here the exception is only logged, and the control is then created
                // with its own default data folder.
                FileUtil.CreateDirectory(defaultUserFolder);
                _coreWebView2CreationProperties.UserDataFolder = defaultUserFolder;
                _webView2.CreationProperties = _coreWebView2CreationProperties;
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
            }
        }

        // execute just after Web browser control is created.
        private void CoreWebView2Initialization(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Settings are applied only after a successful start; a failed start leaves the
            // defaults.
            if (e.IsSuccess)
            {
                // Developer tools stay available when debug logging is on.
                if (Const.DebugLog is false)
                {
                    _webView2.CoreWebView2.Settings.AreDevToolsEnabled = false; // disable developer tools.
                }
                _webView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false; // disable context menu.
                _webView2.CoreWebView2.Settings.IsZoomControlEnabled = false; // disable zoom control.
            }
        }

        /// <summary>
        /// Navigate to new web page.
        /// </summary>
        /// <param name="uri">Uri for new web page.</param>
        public async void Navigate(string uri)
        {
            // The core browser is created on first use, so Navigate and DeleteCookies both work
            // before initialization.
            if (_webView2.CoreWebView2 == null)
            {
                await _webView2.EnsureCoreWebView2Async();
            }
            _webView2.CoreWebView2?.Navigate(uri);
        }

        /// <summary>
        /// Delete cookies.
        /// </summary>
        public async Task DeleteCookies()
        {
            if (_webView2.CoreWebView2 == null)
            {
                await _webView2.EnsureCoreWebView2Async();
            }
            _webView2.CoreWebView2?.CookieManager.DeleteAllCookies();
        }

        /// <summary>
        /// Get WebView2.
        /// </summary>
        /// <returns>WebView2.</returns>
        public WebView2 GetWebView2()
        {
            return _webView2;
        }
    }
}
