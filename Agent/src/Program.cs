/*
 * Agent process entry point. After a single-instance mutex check it starts Procedure and a
 * watchdog timer on Const.Interval10, hands the thread to Procedure.Loop, and releases the mutex
 * when Main ends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NorneTia;
using CommonUtil;

namespace Agent;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Program
{
    private static Mutex? _mutex;

    [STAThread]
    private static void Main()
    {
        SystemLog.WriteInfo("Agent Starting");

        try
        {
            // Another Agent holding the mutex makes this one return at once; finally still runs
            // Release.
            if (!MutexUtil.CanStartup(ref _mutex, ProcessName.Agent))
                return;

            Procedure.Start();
            WatchdogTimer watchdog = new WatchdogTimer(Const.Interval10, Watchdog);
            watchdog.Start();

            Procedure.Loop();
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }
        finally
        {
            MutexUtil.Release(_mutex);
        }
    }

    /// <summary>
    /// When the service is not running, it sets Procedure.IsQuit. Otherwise it relaunches the
    /// Console module minimised if that process is missing.
    /// </summary>
    public static void Watchdog()
    {
        try
        {
            if (Util.RunService() == false)
            {
                Procedure.IsQuit = true;
                SystemLog.WriteInfo("Service is Finished.");
            }
            else
            {
                if (ProcessUtil.Exist(ProcessName.Console, ModuleName.Console) == false)
                    ProcessUtil.Start(ModuleName.Console, false, ProcessWindowStyle.Minimized);
            }
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }
    }
}
