/*
 * Runs a Windows updater for a runtime, an application or both, as chosen on the command line, and
 * exits 0 only after handing the install to a batch file. Main parses the options, takes a mutex
 * per application id, and drops any update whose version matches the one skipped in the registry.
 * It can show a confirmation dialog, then gives each update's download path and a fresh temporary
 * folder to a preparation window. CreateBatFile writes a batch file that runs each setup, removes
 * its folder and deletes itself, and Main starts it and returns. Every failure, thrown or checked,
 * returns 1.
 */
using CommandLine;
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;
using static System.Environment;

namespace Updater;

[SupportedOSPlatform("windows")]
internal class Program
{
    /// <summary>
    /// Kept in a static field for the whole run; CanStartup receives it by ref.
    /// </summary>
    private static System.Threading.Mutex? _mutex; // ミューテックス

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            // Parse errors and help or version requests give a result other than Parsed, so they
            // return 1.
            var parserResult = CommandLine.Parser.Default.ParseArguments<Options>(args);
            if (parserResult.Tag != ParserResultType.Parsed)
            {
                return 1;
            }
            var options = parserResult.Value;
            if (options == null)
            {
                return 1;
            }

            // ミューテックスを考慮したアプリ起動
            var mutexName = NorneTia.ProcessName.Updater;
            // Adds the suffix "_{ApplicationId}", so each application id gets its own mutex name.
            if (options.ApplicationId != null && options.ApplicationId.IsNotEmpty())
            {
                mutexName = $"{mutexName}_{options.ApplicationId}";
            }
            if (!CommonUtil.MutexUtil.CanStartup(ref _mutex, mutexName))
            {
                return 1;
            }

            // カルチャ情報初期化
            CommonUtil.CultureUtil.InitCulture();

            #region バージョンをスキップしていないか？

            if (options.RuntimeUpdate)
            {
                if (options.RuntimeId == null || options.RuntimeNewVersion == null)
                {
                    return 1;
                }

                // Runtimeのアップデートがスキップされていないか？
                var skipVersion = RegistryUtil.SkipVersionFromReg(RegistryUtil.SkipVersionRegName(options.RuntimeId));
                var updateVersion = CommonUtil.ParseUtil.StrToVersion(options.RuntimeNewVersion);
                // Only major.minor.build are compared: a skip of 1.2.3 matches a new version
                // 1.2.3.7. A version with fewer than three parts makes ToString(3) throw, and the
                // outer catch returns 1.
                if (skipVersion != null && skipVersion.ToString(3).CompareTo(updateVersion.ToString(3)) == 0)
                {
                    // Clearing only this flag lets the application update go on.
                    options.RuntimeUpdate = false;
                }
            }

            if (options.ApplicationUpdate)
            {
                if (options.ApplicationId == null || options.ApplicationNewVersion == null)
                {
                    return 1;
                }

                // Applicationのアップデートがスキップされていないか？
                var skipVersion = RegistryUtil.SkipVersionFromReg(RegistryUtil.SkipVersionRegName(options.ApplicationId));
                var updateVersion = CommonUtil.ParseUtil.StrToVersion(options.ApplicationNewVersion);
                if (skipVersion != null && skipVersion.ToString(3).CompareTo(updateVersion.ToString(3)) == 0)
                {
                    options.ApplicationUpdate = false;
                }
            }

            #endregion バージョンをスキップしていないか？

            // アップデートしない場合は終了
            if (!options.RuntimeUpdate && !options.ApplicationUpdate)
            {
                // Reached when both updates were skipped or never asked for.
                return 1;
            }

            // 確認ダイアログ
            if (options.Confirmation)
            {
                var id = string.Empty;
                var name = string.Empty;
                System.Version oldVersion = new System.Version("0.0.0");
                System.Version newVersion = new System.Version("0.0.0");

                // When both updates are pending, the dialog shows the application's id, name and
                // versions, not the runtime's.
                if (options.ApplicationUpdate)
                {
                    if (options.ApplicationId == null || options.ApplicationName == null || options.ApplicationOldVersion == null || options.ApplicationNewVersion == null)
                    {
                        return 1;
                    }

                    id = options.ApplicationId;
                    name = options.ApplicationName;
                    oldVersion = CommonUtil.ParseUtil.StrToVersion(options.ApplicationOldVersion);
                    newVersion = CommonUtil.ParseUtil.StrToVersion(options.ApplicationNewVersion);
                }
                else if (options.RuntimeUpdate)
                {
                    if (options.RuntimeId == null || options.RuntimeName == null || options.RuntimeOldVersion == null || options.RuntimeNewVersion == null)
                    {
                        return 1;
                    }

                    id = options.RuntimeId;
                    name = options.RuntimeName;
                    oldVersion = CommonUtil.ParseUtil.StrToVersion(options.RuntimeOldVersion);
                    newVersion = CommonUtil.ParseUtil.StrToVersion(options.RuntimeNewVersion);
                }

                var confirmUpdate = new Windows.ConfirmUpdateWindow(id, name, oldVersion.ToString(3), newVersion.ToString(3));
                confirmUpdate.ShowDialog();

                // A declined dialog prepares nothing and starts no batch.
                if (!confirmUpdate.Status)
                {
                    // 今はしない
                    return 1;
                }
            }

            // 準備と展開先パスリストの取得
            var setups = new List<string>();

            // Runtime準備
            if (options.RuntimeUpdate)
            {
                // ランタイム格納パス
                var runtimeInstallersName = Guid.NewGuid().ToString();
                // Draws new GUIDs until the name is not already a folder in the temp directory.
                while (Directory.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), runtimeInstallersName)))
                {
                    runtimeInstallersName = Guid.NewGuid().ToString();
                }

                if (options.RuntimeDownloadPath == null || options.RuntimeSetupFilePath == null)
                {
                    return 1;
                }

                // Given the download path and the new temp folder; IsPrepared decides whether to
                // go on.
                var preparationUpdateWindow = new Windows.PreparationUpdateWindow(
                     options.RuntimeDownloadPath, System.IO.Path.Combine(System.IO.Path.GetTempPath(), runtimeInstallersName));
                preparationUpdateWindow.ShowDialog();
                if (!preparationUpdateWindow.IsPrepared)
                {
                    return 1;
                }

                // The runtime's setup is added first, so the batch installs it before the
                // application.
                setups.Add(System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetTempPath(), runtimeInstallersName), options.RuntimeSetupFilePath));
            }

            // アプリ準備
            if (options.ApplicationUpdate)
            {
                // アプリ格納パス
                var appInstallersName = Guid.NewGuid().ToString();
                while (Directory.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), appInstallersName)))
                {
                    appInstallersName = Guid.NewGuid().ToString();
                }

                if (options.ApplicationDownloadPath == null || options.ApplicationSetupFilePath == null)
                {
                    return 1;
                }

                var preparationUpdateWindow = new Windows.PreparationUpdateWindow(
                    options.ApplicationDownloadPath, System.IO.Path.Combine(System.IO.Path.GetTempPath(), appInstallersName));
                preparationUpdateWindow.ShowDialog();
                if (!preparationUpdateWindow.IsPrepared)
                {
                    return 1;
                }

                setups.Add(System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetTempPath(), appInstallersName), options.ApplicationSetupFilePath));
            }

            // セットアップ用バッチファイル取得
            string settings = CreateBatFile(setups);
            // The updater exits right after this and does not wait for the setups.
            Process.Start(settings);

            // 正常終了
            return 0;
        }
        catch
        {
        }

        // エラー終了
        return 1;
    }


    private static string CreateBatFile(List<string> setups)
    {
        Guid guid = Guid.NewGuid();
        var batName = guid.ToString() + ".bat";
        // Repeats until the .bat name is free in the temp directory.
        while (File.Exists(System.IO.Path.Combine(System.IO.Path.GetTempPath(), batName)))
        {
            guid = Guid.NewGuid();
            batName = guid.ToString() + ".bat";
        }

        string batPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), batName);

        System.Text.Encoding enc;
        try
        {
            // If the Shift_JIS code page can't be had, Encoding.Default is used instead.
            enc = System.Text.Encoding.GetEncoding("Shift_JIS");
        }
        catch { enc = System.Text.Encoding.Default; }

        File.WriteAllText(batPath, "@echo off" + System.Environment.NewLine, enc);
        // Relaunches the batch minimized unless it was started as "%~dp0.\%~nx0". Started as
        // C:\T\a.bat, %~0 differs from C:\T\.\a.bat, so it starts itself again in that form, the
        // check then matches, and the first copy jumps to :eof.
        File.AppendAllText(batPath, $"@if not \"%~0\"==\"%~dp0.\\%~nx0\" start /min cmd /c,\"%~dp0.\\%~nx0\" %* & goto :eof" + System.Environment.NewLine + System.Environment.NewLine, enc);

        foreach (var setup in setups)
        {
            // Removes quotes so each path stays one quoted argument; each call runs in list order.
            var safeSetup = setup.Replace("\"", string.Empty);
            File.AppendAllText(batPath, $"call \"{safeSetup}\"" + System.Environment.NewLine, enc);
        }

        // 展開先フォルダを削除
        foreach (var setup in setups)
        {
            // The parent of each setup path is the GUID folder when the setup path is a bare file
            // name; a deeper setup path removes only its own subfolder.
            var setupDirectory = System.IO.Path.GetDirectoryName(setup)?.Replace("\"", string.Empty);
            File.AppendAllText(batPath, $"rmdir /s /q \"{setupDirectory}\"" + System.Environment.NewLine, enc);
        }

        // 最後にバッチ削除
        File.AppendAllText(batPath, $"del \"%~f0\" " + System.Environment.NewLine, enc);

        return batPath;
    }
}
