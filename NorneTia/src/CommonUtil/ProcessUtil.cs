/*
 * Looks up processes by name and starts executables, disposing every Process object it obtains.
 * Start runs a file through the shell from the file's own folder and can wait for its exit code.
 * RestartRuntime launches the service executable elevated with /restart and waits for it. Both log
 * failures and return false.
 */
using NorneTia;
using System;
using System.Diagnostics;

namespace CommonUtil
{
    /// <summary>
    /// プロセス共通関数
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ProcessUtil
    {
        /// <summary>
        /// プロセス名 (拡張子なし) のプロセスが存在するか
        /// </summary>
        public static bool Exist(string name)
        {
            // Each process is disposed, but the array's length is still valid for the existence
            // check.
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }

        /// <summary>
        /// プロセス名 (拡張子なし) で、実行ファイルのパスが一致するプロセスが存在するか
        /// </summary>
        public static bool Exist(string name, string modulePath)
        {
            bool exist = false;
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try
                {
                    // Full paths are compared ignoring case. The loop keeps going after a match so
                    // that every process gets disposed.
                    exist |= string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? string.Empty), Path.GetFullPath(modulePath), StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    // 他ユーザーのプロセスなど、モジュールを読めないものは対象外
                }
                process.Dispose();
            }
            return exist;
        }

        /// <summary>
        /// プロセス起動
        /// </summary>
        public static bool Start(string modulePath, bool waitForExit, ProcessWindowStyle windowStyle)
        {
            try
            {
                using Process? process = Process.Start(new ProcessStartInfo(modulePath)
                {
                    UseShellExecute = true,
                    WindowStyle = windowStyle,
                    WorkingDirectory = Path.GetDirectoryName(modulePath) ?? string.Empty
                });
                // Process.Start can return null when the shell starts no new process, and this
                // counts as failure.
                if (process == null)
                {
                    return false;
                }
                if (waitForExit)
                {
                    process.WaitForExit();
                    // Only an exit code of 0 counts as success.
                    return process.ExitCode == 0;
                }
                return true;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
                return false;
            }
        }

        /// <summary>
        /// ランタイム (サービス) の再起動。サービスの実行ファイルを管理者として /restart で起動し、終了を待つ
        /// </summary>
        public static bool RestartRuntime()
        {
            try
            {
                using Process? process = Process.Start(new ProcessStartInfo(ModuleName.Service, "/restart")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // If the user cancels the elevation prompt, Process.Start throws and the catch
                // returns false. A null process also gives false through the null-conditional
                // comparison.
                process?.WaitForExit();
                return process?.ExitCode == 0;
            }
            catch (Exception ex)
            {
                SystemLog.WriteError(ex);
                return false;
            }
        }
    }
}
