/*
 * Hosts a WebView2 browser for a sign-in page and captures the authorization code from its
 * redirect. The constructor normalises both URLs and adds a status=init query parameter to the
 * display URL when it has none. On Loaded, the window clears cookies, shows a loading image and
 * navigates. It watches each navigation start for the redirect URL, and when it appears stores the
 * first "code" value as Token, cancels that navigation and closes. Callers read Cancel and Token
 * after the window closes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows;
using System.Web;
using System.Linq;
using NorneTia;
using CommonUtil;

namespace Login
{
    /// <summary>
    /// An Authenticate window.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class WebViewAuthWindow
    {
        /// <summary>
        /// Holds the first "code" value from the redirect, and stays empty if the redirect carried
        /// none.
        /// </summary>
        public string Token { get; set; } = string.Empty;
        /// <summary>
        /// Becomes false as soon as the redirect is seen, even without a code: a redirect with no
        /// code leaves Cancel false and Token empty.
        /// </summary>
        public bool Cancel { get; set; } = true;

        private readonly WebView2Controller webView2Controller = new WebView2Controller();

        private string _displayUrl = string.Empty;
        private string _redirectUrl = string.Empty;

        public WebViewAuthWindow(string displayUrl, string redirectUrl)
        {
            Loaded += WebViewWindow_Loaded;

            // The Uri constructor throws on a relative or malformed string; that exception is not
            // caught here.
            _displayUrl = new Uri(displayUrl).AbsoluteUri;
            _redirectUrl = new Uri(redirectUrl).AbsoluteUri;
            // "…/login" becomes "…/login?status=init" and "…/login?a=1" becomes
            // "…/login?a=1&status=init". A URL already containing "?status" or "&status" is left
            // alone.
            if (!_displayUrl.Contains("?"))
            {
                _displayUrl += "?status=init";
            }
            else if (!_displayUrl.Contains("?status") && !_displayUrl.Contains("&status"))
            {
                _displayUrl += "&status=init";
            }

            InitializeComponent();

            try
            {
                // The loading image is read from the entry assembly's folder. If it is missing,
                // the error is logged and the window opens without it.
                var imgPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty, "loading_image.gif");
                uxProgress.Image = System.Drawing.Image.FromFile(imgPath);
            }
            catch (Exception e)
            {
                SystemLog.WriteError(e);
            }
        }

        private async void WebViewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            dockPanel.Children.Add(webView2Controller.GetWebView2());
            // Clearing cookies first awaits creation of the browser core, so each sign-in starts
            // without cookies left from earlier sessions.
            try
            {
                // Delete cache.
                await webView2Controller.DeleteCookies();

                webView2Controller.GetWebView2().NavigationCompleted += WebViewWindow_NavigationCompleted;

                // open browser.
                uxHost.Visibility = Visibility.Visible;
                // The loading host stays visible and the browser hidden until NavigationCompleted
                // swaps them.
                dockPanel.Visibility = Visibility.Collapsed;
                // Attached before Navigate, so the very first navigation is also checked for the
                // redirect.
                webView2Controller.GetWebView2().NavigationStarting += webView2_NavigationStarting;
                // Navigate is async void and not awaited; exceptions inside it never reach this
                // catch.
                webView2Controller.Navigate(_displayUrl);
            }
            catch (Exception exception)
            {
                SystemLog.WriteError(exception);
                MessageBox.Show(exception.Message);
            }
        }

        private void WebViewWindow_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            uxHost.Visibility = Visibility.Collapsed;
            dockPanel.Visibility = Visibility.Visible;
        }

        private void webView2_NavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            var uri = new Uri(e.Uri);
            try
            {
                // This is a substring test on the absolute URI, so a redirect of "…/callback"
                // matches "…/callback?code=abc&state=x".
                if (uri.AbsoluteUri.Contains(_redirectUrl))
                {
                    Cancel = false;
                    // Query values are percent-decoded as UTF-8; if several "code" parameters
                    // appear, only the first is used.
                    var query = HttpUtility.ParseQueryString(uri.Query, System.Text.Encoding.UTF8);
                    var codes = query.GetValues("code");
                    if (codes != null && codes.Count() > 0)
                    {
                        Token = codes[0];
                    }
                    else
                    {
                        MessageBox.Show(this, Properties.Resources.MessageAuthenticationFailed,
                            Properties.Resources.MessageBoxTitle, MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }

                    // Cancelling keeps the control from loading the redirect target. The browser
                    // is then disposed before the window closes.
                    e.Cancel = true;
                    webView2Controller.GetWebView2().Dispose();
                    Close();
                }
            }
            catch (Exception exception)
            {
                // On an error the window stays open, with Cancel and Token holding whatever was
                // set before the failure.
                SystemLog.WriteError(exception);
                MessageBox.Show(exception.Message);
            }
        }
    }
}
