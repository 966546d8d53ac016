/*
 * Detects whether the WebView2 runtime is present and, if it is not, downloads and launches its
 * online installer. CheckInstalled looks for a version value under the EdgeUpdate client key,
 * first in the 64-bit registry path and then under WOW6432Node. It then falls back to asking the
 * WebView2 SDK for an available browser version. Install tells the user, saves the installer into
 * the Downloads folder under a name that does not clash, and starts it. A true result from Install
 * means the installer was started, not that installation finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NorneTia;
using Login;

namespace Login
{
    /// <summary>
    /// Common utility class for a Web browser control.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class WebView2Checker
    {
        /// <summary>
        /// Check if WebView2 runtime is already installed.
        /// </summary>
        /// <returns>True if processing succeeds; otherwise, false.</returns>
        public static bool CheckInstalled()
        {
            // regedit
            try
            {
                // Any non-null "pv" value counts as installed; its content is not checked.
                using (var uxKeyx64 =
                       Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                {
                    //x64
                    if (uxKeyx64 != null)
                    {
                        //check runtime version
                        var value = uxKeyx64.GetValue("pv");
                        if (value != null)
                        {
                            return true;
                        }
                    }
                }
                // The WOW6432Node path is tried only when the first key is missing or has no "pv"
                // value. Registry errors are swallowed so the SDK check below still runs.
                using (var uxKeyx86 =
                       Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                {
                    //x86
                    if (uxKeyx86 != null)
                    {
                        //check runtime version
                        var value = uxKeyx86.GetValue("pv");
                        if (value != null)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // ignored.
            }

            // check available browser version.
            try
            {
                // The SDK call throws when no runtime can be found, which the catch turns into
                // false.
                return CoreWebView2Environment.GetAvailableBrowserVersionString() != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Install online installer of WebView2 runtime.
        /// </summary>
        /// <returns>True if processing succeeds; otherwise, false.</returns>
        public static bool Install()
        {
            try
            {
                // The box is modal with only an OK button, so the download starts once the user
                // dismisses it.
                System.Windows.MessageBox.Show(Properties.Resources.MessageWebview2Installation,
                    Properties.Resources.MessageBoxTitle,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            
                // The folder is built from the user profile path plus "\Downloads", not looked up
                // as a known folder.
                var downloadPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads";
                var fileName = Path.Combine(downloadPath, $"MicrosoftEdgeWebview2Setup.exe");
            
                // Rename if a file exists with the same name.
                var i = 1;
                // Numbering starts at 2: if the plain name and "(2)" both exist, the file becomes
                // "MicrosoftEdgeWebview2Setup(3).exe".
                while (File.Exists(fileName))
                {
                    i++;
                    var name = $"{"MicrosoftEdgeWebview2Setup"}({i})";
                    fileName = Path.Combine(downloadPath, name + ".exe");
                }
            
                using (var httpClient = new HttpClient())
                {
                    // .Result and .Wait() block the calling thread until the response and the
                    // whole file have arrived.
                    var response =
                        httpClient.GetAsync("https://go.microsoft.com/fwlink/p/?LinkId=2124703")
                            .Result;
                    // A non-success HTTP status throws here and goes to the catch, so no file is
                    // created.
                    response.EnsureSuccessStatusCode();

                    // FileMode.Create with no sharing writes to the name chosen above. The shell
                    // then runs the file, and the process is not waited on.
                    using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // write to file.
                        response.Content.CopyToAsync(fileStream).Wait();
                    }
                }
            
                // Run installer
                Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                // Any failure in the message, download, write or launch steps is logged, reported
                // to the user and returned as false.
                SystemLog.WriteError(exception);
                System.Windows.MessageBox.Show(Properties.Resources.MessageFailedWebview2Installation,
                    Properties.Resources.MessageBoxTitle,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }

            return true;
        }
    }
}
