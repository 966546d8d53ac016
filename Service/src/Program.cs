/*
 * Runs as the product's Windows service, or, when started from a console, handles one admin switch
 * (/i, /u, /start, /stop, /restart) that installs, removes or controls that same service. Every
 * start first writes a default user config file if none exists, and any error there is ignored.
 * Registration and removal go through sc.exe via RunCommand, while start, stop and restart use
 * ServiceController. Exit kills the dependent user processes and is called before stopping or
 * restarting, so they do not keep running against a service that is going away.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using CommonUtil;
using NorneTia;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Runtime.Versioning;

namespace Service
{
    [SupportedOSPlatform("windows")]
    internal static class Program
    {
        /// <summary>
        /// ユーザ設定書き換え用のオプション
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            NorneTia.SystemLog.WriteInfo("Service Starting");
            //---------------------------------------
            // ユーザ設定書き換え用ファイルを出力する
            // - エラーの時は無視する
            //---------------------------------------
            try
            {
                // The defaults below are written only when the file is missing, so settings
                // already edited by a user are never overwritten, and a failure anywhere in this
                // block still lets the service start.
                if (!File.Exists(NorneTia.Const.UserConfigFile))
                {
                    //---------------------------------------
                    // 空のユーザ設定ファイルを出力する
                    //---------------------------------------
                    CommonUtil.FileUtil.CreateFileAndDir(
                        NorneTia.PribedexDirectory.ApplicationData
                        , NorneTia.Const.UserConfigFileName
                        );

                    // Each key below is written only when its read value is empty, or negative for
                    // the timeout, so any value already present in the file is kept.
                    CommonUtil.IniFile ini = new CommonUtil.IniFile(NorneTia.Const.UserConfigFile, null, true);

                    // BrowserExecutableFolder の設定
                    if (CommonUtil.StringExtensions.IsEmpty(ini.GetValue(NorneTia.Const.SecSystem, NorneTia.Const.BrowserExecutableFolder, "")))
                    {
                        ini.SetValue(NorneTia.Const.SecSystem, NorneTia.Const.BrowserExecutableFolder, string.Empty, true);
                    }

                    // PipeClientStreamTimeOut の設定
                    if (ini.GetValue(NorneTia.Const.SecSystem, NorneTia.Const.PipeClientStreamTimeOut, -1) < 0)
                    {
                        // A missing PipeClientStreamTimeOut reads back as the default -1, and -1 <
                        // 0, so 0 is written. A stored 0 or higher is left as it is.
                        ini.SetValue(NorneTia.Const.SecSystem, NorneTia.Const.PipeClientStreamTimeOut, 0, true);
                    }

                    if (CommonUtil.StringExtensions.IsEmpty(ini.GetValue(NorneTia.Const.SecSystem, NorneTia.Const.UseAuthPribedexDomain, "")))
                    {
                        ini.SetValue(NorneTia.Const.SecSystem, NorneTia.Const.UseAuthPribedexDomain, "true", true);
                    }

                    if (CommonUtil.StringExtensions.IsEmpty(ini.GetValue(NorneTia.Const.SecSystem, NorneTia.Const.UseDefaultBrowser, "")))
                    {
                        ini.SetValue(NorneTia.Const.SecSystem, NorneTia.Const.UseDefaultBrowser, "false", true);
                    }

                    // Everyone gets Modify rights on the file, so accounts other than the one that
                    // created it can still change these settings.
                    CommonUtil.FileUtil.AddRuleToEveryone(NorneTia.Const.UserConfigFile, FileSystemRights.Modify, true);
                }
            }
            catch
            {
                //無視
            }

            try
            {
                //Logを初期化
                NorneTia.SystemLog.IsLogging = true;

                // Created on every path but used only when running under the Service Control
                // Manager, where it is handed to ServiceBase.Run below.
                ServiceMain service = new ServiceMain();

                // Culture を初期化
                CultureUtil.InitCulture();

                // UserInteractive is false when the Service Control Manager starts the process,
                // which leads to ServiceBase.Run. From a console, a run with no arguments does
                // nothing and exits.
                if (Environment.UserInteractive)
                {
                    if (args.Length != 0)
                    {
                        // ToLower makes the switch case-insensitive, so "/I" matches "/i". Only
                        // the first argument is read, and an unknown switch matches no case and
                        // has no effect.
                        var command = args[0].ToLower();
                        // This path becomes the binPath of the registered service, so the service
                        // runs this same executable.
                        var exeFilePath = Process.GetCurrentProcess().MainModule?.FileName;
                        if (exeFilePath == null)
                        {
                            throw new Exception("MainModule path is null.");
                        }

                        //サービス名は固定
                        string serviceName = NorneTia.Const.ServiceName;

                        switch (command)
                        {
                            case "/i":
                                // Install runs only when no service with this name exists.
                                // AgentUtil.Install runs before the sc create, and a failure at
                                // any step is logged and not rethrown, so the process still ends
                                // normally.
                                if (!ExistService(serviceName))
                                {
                                    try
                                    {
                                        //インストール時の前処理
                                        NorneTia.SystemLog.WriteInfo("Start installing Pribedex.");
                                        AgentUtil.Install();

                                        //サービスのインストール
                                        InstallService(serviceName, exeFilePath, "Pribedex Runtime", "B-riteのライセンス制御を行います");
                                        NorneTia.SystemLog.WriteInfo("Installation of Pribedex is completed.");

                                        //サービスを開始する
                                        StartService(serviceName);
                                    }
                                    catch (Exception ex)
                                    {
                                        NorneTia.SystemLog.WriteError($"Pribedex cannot be installed. {ex}");
                                    }
                                }
                                else
                                {
                                    NorneTia.SystemLog.WriteError("Pribedex is already installed.");
                                }
                                break;

                            case "/u":
                                if (ExistService(serviceName))
                                {
                                    try
                                    {
                                        //アンインストール時の前処理
                                        NorneTia.SystemLog.WriteInfo("Start uninstalling Pribedex.");

                                        // Uninstall order: kill Console and Agent, uninstall the
                                        // agent, stop the service, delete its registration, and
                                        // remove the application data folder last. The steps share
                                        // one try, so a throw skips every step after it.
                                        Exit();
                                        AgentUtil.Uninstall();

                                        //サービスの停止
                                        StopService(serviceName);

                                        //サービスのアンインストール
                                        UninstallService(serviceName);

                                        //アプリケーションデータフォルダを削除
                                        FileUtil.DeleteDirectory(NorneTia.PribedexDirectory.ApplicationData);
                                        NorneTia.SystemLog.WriteInfo("Uninstallation of Pribedex is completed.");
                                    }
                                    catch (Exception ex)
                                    {
                                        NorneTia.SystemLog.WriteError($"Pribedex cannot be uninstalled. {ex}");
                                    }
                                }
                                else
                                {
                                    NorneTia.SystemLog.WriteError("Pribedex is not installed.");
                                }
                                break;

                            case "/start":
                                //サービスを開始する
                                StartService(serviceName);
                                break;

                            // Unlike /restart, /stop also kills the Agent process before stopping
                            // the service.
                            case "/stop":
                                //シャットダウン時の前処理
                                Exit();
                                //サービスを終了する
                                StopService(serviceName);
                                break;

                            // If the service is not registered, RestartService does nothing and
                            // logs nothing, though Exit has already killed the Console.
                            case "/restart":
                                Exit(false);
                                //サービスを再起動する
                                RestartService(serviceName);
                                break;
                        }
                    }
                }
                else
                {
                    // Blocks while the service runs and returns once the Service Control Manager
                    // stops it.
                    ServiceBase.Run(service);
                }
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// サービスをインストールします
        /// コマンドプロンプトで操作する場合は以下のコマンドを入力
        /// sc create PribedexService01 binPath= "サービスのフルパス.exe" start= auto DisplayName= "起動中表示名"
        /// DisplayName= "起動中表示名"は任意です
        /// </summary>
        private static void InstallService(string serviceName, string servicePath, string displayName, string description)
        {
            // サービスをインストールする
            RunCommand($"create {serviceName} binPath= \"{servicePath}\" start= auto DisplayName= \"{displayName}\"");
            // Runs only after create succeeds, because a nonzero sc.exe exit code makes RunCommand
            // throw before this line is reached.
            RunCommand($"description {serviceName} \"{description}\"");
        }

        /// <summary>
        /// サービスをアンインストールします
        /// </summary>
        private static void UninstallService(string serviceName)
        {
            // サービスをアンインストールする
            RunCommand($"delete {serviceName}");
        }

        /// <summary>
        /// コマンドを実行する
        /// </summary>
        /// <param name="arguments"></param>
        private static void RunCommand(string arguments)
        {
            // Redirecting stdout and stderr requires UseShellExecute to be false, and
            // CreateNoWindow stops a console window from opening for sc.exe.
            using (Process process = Process.Start(new ProcessStartInfo()
            {
                FileName = "sc.exe",
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }))
            {
                if (process == null)
                {
                    throw new Exception("Failed to start sc.exe process.");
                }

                process.WaitForExit();

                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                // A nonzero sc.exe exit code throws, with stderr in the message for the caller's
                // log. On success, stdout is logged as information.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"Command failed with exit code {process.ExitCode}: {error}");
                }
                else
                {
                    NorneTia.SystemLog.WriteInfo(output);
                }
            }
        }

        /// <summary>
        /// サービスが存在するかどうかチェック
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        private static bool ExistService(string serviceName)
        {
            // Matches the exact, case-sensitive service key name, not the display name given at
            // install.
            return ServiceController.GetServices().Any(x => x.ServiceName == serviceName);
        }

        /// <summary>
        /// サービスの起動
        /// </summary>
        /// <param name="serviceName"></param>
        private static void StartService(string serviceName)
        {
            try
            {
                //インストールされている場合
                if (ExistService(serviceName))
                {
                    NorneTia.SystemLog.WriteInfo("Starting Pribedex.");
                    ServiceController service = new ServiceController(serviceName);
                    // Start is tried for any status other than Running, including pending ones.
                    // ServiceController.Start returns without waiting for the Running state.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        NorneTia.SystemLog.WriteWarning("Pribedex has already started.");
                    }
                    else
                    {
                        try
                        {
                            service.Start();
                            NorneTia.SystemLog.WriteInfo("Started Pribedex.");
                        }
                        catch (Exception ex)
                        {
                            NorneTia.SystemLog.WriteError(ex);
                        }
                    }
                }
                else
                {
                    // Unlike StopService, a missing registration is logged as an error here.
                    NorneTia.SystemLog.WriteError("Pribedex is not registered in windows service.");
                }
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// サービスの停止
        /// </summary>
        /// <param name="serviceName"></param>
        private static void StopService(string serviceName)
        {
            try
            {
                //インストールされている場合
                if (ExistService(serviceName))
                {
                    NorneTia.SystemLog.WriteInfo("Stopping Pribedex.");
                    ServiceController service = new ServiceController(serviceName);
                    // Stop is called for any status other than Stopped and does not wait for the
                    // service to finish stopping. When the service is not registered, this method
                    // logs nothing.
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        NorneTia.SystemLog.WriteWarning("Pribedex has already stopped.");
                    }
                    else
                    {
                        try
                        {
                            service.Stop();
                            NorneTia.SystemLog.WriteInfo("Stopped Pribedex.");
                        }
                        catch (Exception ex)
                        {
                            NorneTia.SystemLog.WriteError(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        private static void Exit(bool clearSessions = true)
        {
            try
            {
                // サービスに依存するユーザープロセスを終了する。再起動 (clearSessions = false) では
                // エージェントを残し、サービス再開後にエージェントがコンソールを起動し直す
                var names = clearSessions ? new[] { ProcessName.Console, ProcessName.Agent } : new[] { ProcessName.Console };
                // GetProcessesByName matches names without the .exe suffix, and each match is
                // disposed after the kill. The loop waits up to 5000 ms for each process. Because
                // the try is outside the loop, an exception from one kill stops the loop, so later
                // processes are not killed.
                foreach (var process in names.SelectMany(Process.GetProcessesByName))
                {
                    using (process)
                    {
                        process.Kill();
                        process.WaitForExit(5000);
                    }
                }
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        /// <summary>
        /// サービスの再起動
        /// </summary>
        /// <param name="serviceName"></param>
        private static void RestartService(string serviceName)
        {
            //インストールされている場合
            if (ExistService(serviceName))
            {
                NorneTia.SystemLog.WriteInfo("Rebooting Pribedex.");
                var service = new ServiceController(serviceName);
                try
                {
                    // Stop and start share one 5-second budget. For example, if stopping takes
                    // 1200 ms, start waits up to 5000 - 1200 = 3800 ms. If the service was not
                    // running, the stop step is skipped and start gets about the full 5000 ms.
                    var tickCount = Environment.TickCount;
                    var timeout = TimeSpan.FromMilliseconds(5 * 1000);
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        //指定サービスを停止する
                        service.Stop();
                        // If Stopped is not reached in time, WaitForStatus throws. The catch logs
                        // it and Start is never called, so the service may stay down.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }

                    var tickCount2 = Environment.TickCount;
                    timeout = TimeSpan.FromMilliseconds(5 * 1000 - (tickCount2 - tickCount));
                    //指定サービスを開始する
                    service.Start();
                    // Throws if Running is not reached within the remaining time, and the catch
                    // below only logs it.
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch (Exception ex)
                {
                    NorneTia.SystemLog.WriteError(ex);
                }
            }
        }

    }
}
