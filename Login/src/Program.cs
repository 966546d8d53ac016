/*
 * Runs a sign-in helper and returns its result as the process exit code. It parses the
 * command-line options and defaults several string options to empty. It then takes a named mutex
 * so only one instance runs per name, and returns 0 at once if the command client reports the
 * current authentication as valid. Otherwise it opens one of four WPF login windows, chosen by
 * OldStyle and AuthType, and returns that window's ExitCode when it closes. Parse failures, a
 * second instance, an unknown AuthType and any exception all give -1.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using NorneTia;
using NorneTia.Model.Command;
using CommandLine;
using CommonUtil;

namespace Login
{
    [SupportedOSPlatform("windows")]
    class Program
    {
        /// <summary>
        /// Passed only to the two new-style windows; the old-style windows take no redirect URL.
        /// </summary>
        private const string RedirectUrl = @"http://localhost:57001/callback";
        /// <summary>
        /// Kept in a static field and passed by ref to MutexUtil.CanStartup, so whatever it stores
        /// there lives for the whole process.
        /// </summary>
        private static Mutex? _mutex;

        /// <summary>
        /// WPF needs the entry thread in a single-threaded apartment before an Application or
        /// window is created.
        /// </summary>
        [STAThread]
        public static int Main(string[]? args)
        {
            try
            {
                // Parser.Default handles help and error output itself; anything but a successful
                // parse ends with -1 before any other work.
                var result = Parser.Default.ParseArguments<Options>(args);
                if (result.Tag != ParserResultType.Parsed)
                {
                    return -1;
                }
                if (result is not Parsed<Options> parsed)
                {
                    return -1;
                }
                var options = parsed.Value;
                // Defaulting these strings lets the key and application checks below call IsEmpty
                // without null checks.
                options.Title ??= string.Empty;
                options.Copyright ??= string.Empty;
                options.TrialFilePath ??= string.Empty;
                // Only the AuthNAndAuthZ arguments carry the application; AuthN runs without it.
                options.ApplicationId ??= string.Empty;
                options.DeveloperKey ??= string.Empty;

                // The mutex name widens only when both keys are set: DeveloperKey "D1" with
                // ApplicationId "A1" gives "<ProcessName.Login>_D1_A1". Different key pairs can
                // therefore run side by side, while every AuthN run shares the plain name.
                var processName = ProcessName.Login;
                // AuthType and DeviceKey are required for every path (the keys were defaulted
                // above); a missing one is logged by the catch below and gives -1.
                if (options.DeveloperKey == null || options.ApplicationId == null ||
                    options.AuthType == null || options.DeviceKey == null)
                {
                    throw new ArgumentNullException(nameof(options.Title), "options cannot be null.");
                }
                if (!options.DeveloperKey.IsEmpty() && !options.ApplicationId.IsEmpty())
                {
                    processName = $"{ProcessName.Login}_{options.DeveloperKey}_{options.ApplicationId}";
                }
                if (!MutexUtil.CanStartup(ref _mutex, processName))
                {
                    return -1; // Start Web Apps quickly.(skip AuthN and AuthNAndAuthZStep1 in case that this application is running)
                }

                // ServerUrl and TemporaryKey are passed as parsed, possibly null. This check runs
                // before the culture and the WPF Application are set up, so an authenticated state
                // never builds any UI.
                if (CommandClient.CheckAuth(options.AuthType, options.DeviceKey,
                        options.ServerUrl, options.DeveloperKey,
                        options.ApplicationId, options.TemporaryKey).Status == CommandStatus.Succeed)
                {
                    return 0; // Start Web Apps quickly.(skip AuthN and AuthNAndAuthZStep1 in case that current status is authenticated)
                }

                CultureUtil.InitCulture();
                // Only one Application may exist per process. Each branch below hands it a single
                // window, and app.Run blocks until that window closes.
                var app = new System.Windows.Application();
                // Old-style windows take no Firebase key or display URL. The new-style windows
                // need both and also get RedirectUrl.
                if (options.OldStyle)
                {
                    if (options.AuthType.CompareNoCase("AuthN"))
                    {
                        if (options.ServerUrl == null)
                        {
                            throw new ArgumentNullException(nameof(options.ServerUrl), "Old AuthN status cannot be null.");
                        }
                        var window = new OldAuthNWindow(options.TemporaryKey, options.Title, options.ServerUrl,
                            options.DeviceKey, options.Copyright);
                        app.Run(window);
                        // ExitCode is read only after Run returns, so it holds whatever the window
                        // set before closing.
                        return window.ExitCode;
                    }
                    if (options.AuthType.CompareNoCase("AuthNAndAuthZ"))
                    {
                        if (options.ServerUrl == null || options.ProcessName == null)
                        {
                            throw new ArgumentNullException("Old AuthNAndAuthZ status cannot be null.");
                        }
                        var window = new OldAuthNAndAuthZWindow(options.TemporaryKey, options.Title, options.ServerUrl,
                            options.ApplicationId, options.DeveloperKey, options.AutoLogoutOnExit,
                            options.ProcessName, options.DeviceKey, options.Copyright);
                        app.Run(window);
                        return window.ExitCode;
                    }
                }
                else
                {
                    // An AuthType that matches neither string in either branch falls through to
                    // the final return -1 without ever running the Application.
                    if (options.AuthType.CompareNoCase("AuthN"))
                    {
                        if (options.ServerUrl == null || options.FirebaseApiKey == null || options.DisplayUrl == null)
                        {
                            throw new ArgumentNullException("AuthN cannot be null.");
                        }
                        var window = new AuthNWindow(options.TemporaryKey, options.Title, options.ServerUrl,
                            options.FirebaseApiKey, options.DeviceKey, options.DisplayUrl, RedirectUrl,
                            options.Copyright);
                        app.Run(window);
                        return window.ExitCode;
                    }
                    if (options.AuthType.CompareNoCase("AuthNAndAuthZ"))
                    {
                        if (options.ServerUrl == null || options.ApplicationId == null || options.ProcessName == null ||
                            options.TrialFilePath == null || options.FirebaseApiKey == null || options.DisplayUrl == null)
                        {
                            throw new ArgumentNullException("AuthNAndAuthZ cannot be null.");
                        }
                        var window = new AuthNAndAuthZWindow(options.TemporaryKey, options.Title, options.ServerUrl,
                            options.ApplicationId, options.DeveloperKey, options.AutoLogoutOnExit, options.ProcessName,
                            options.TrialFilePath, options.FirebaseApiKey, options.DeviceKey, options.DisplayUrl,
                            RedirectUrl, options.Copyright);
                        app.Run(window);
                        return window.ExitCode;
                    }
                }
            }
            catch (Exception e)
            {
                // Catches the required-argument checks as well as window failures; each is logged,
                // and control falls through to -1.
                SystemLog.WriteError(e);
            }
            return -1;
        }
    }
}
