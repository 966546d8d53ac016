/*
 * Adds or removes a shortcut to the agent executable in the Startup directory. Install and
 * Uninstall are the public entry points, and each hands off to a private worker. Both layers catch
 * every exception and log it through SystemLog, so callers never see a failure. Both workers build
 * the same shortcut path, so installing and uninstalling always target the same file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using IWshRuntimeLibrary;

namespace Service
{
    [SupportedOSPlatform("windows")]
    public static class AgentUtil
    {
        //エージェント起動ファイルインストール
        public static void Install()
        {
            try
            {
                InstallStartup(NorneTia.ModuleName.Agent);
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        //エージェント起動ファイルアンインストール
        public static void Uninstall()
        {
            try
            {
                UninstallStartup();
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        //Agent3.exe ショートカットをインストールします
        private static void InstallStartup(string executableFile)
        {
            try
            {
                // When the agent executable is absent, the method returns silently: no shortcut is
                // written and nothing is logged.
                if (!System.IO.File.Exists(executableFile))
                {
                    return;
                }

                var shortcutPath = Path.Combine(NorneTia.PribedexDirectory.Startup, "PribedexAgent3.lnk");
                // The WSH COM object builds the shortcut in memory, and nothing reaches
                // shortcutPath until Save runs.
                var shell = new WshShell();
                var shelllink = (IWshShortcut)shell.CreateShortcut(shortcutPath);

                shelllink.TargetPath = executableFile;
                shelllink.Arguments = string.Empty;
                // The working directory is the folder of the service module, not of the agent
                // executable, so relative paths used by the agent resolve against the service's
                // folder.
                shelllink.WorkingDirectory = Path.GetDirectoryName(NorneTia.ModuleName.Service);
                shelllink.WindowStyle = 7;
                shelllink.Description = "Pribedex Agent";
                // The ",0" suffix selects the first icon inside the icon file.
                shelllink.IconLocation = $"{NorneTia.Const.IconFile},0";
                shelllink.Save();

                // Releasing both COM wrappers frees the underlying shell objects immediately
                // instead of waiting for garbage collection; the link is released before the shell
                // that created it.
                Marshal.FinalReleaseComObject(shelllink);
                Marshal.FinalReleaseComObject(shell);
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }

        //Agent3.exe ショートカットをアンインストールします
        private static void UninstallStartup()
        {
            try
            {
                // This must match the path built in InstallStartup so that the same shortcut is
                // removed.
                var shortcutPath = Path.Combine(NorneTia.PribedexDirectory.Startup, "PribedexAgent3.lnk");
                CommonUtil.FileUtil.DeleteFile(shortcutPath);
            }
            catch (Exception ex)
            {
                NorneTia.SystemLog.WriteError(ex);
            }
        }
    }
}
