/*
 * Brings up the agent and then holds the calling thread until IsQuit is set elsewhere. Start
 * configures the thread pool, the web API client and the agent server in that order, and a failure
 * in one step skips the rest.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Threading;
using NorneTia;
using CommonUtil;

namespace Agent;

[SupportedOSPlatform("windows")]
[SuppressMessage("Style", "IDE0079")]
[SuppressMessage("", "CS1591")]
public static class Procedure
{
    public static bool IsQuit;

    public static void Start()
    {
        try
        {
            ThreadUtil.SetThreadPool(Const.MinThreadPool, Const.MaxThreadPool);
            ApiClient.WebApi.Setup();
            ApiClient.AgentServer.StartAgentServer();
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }
    }

    public static void Loop()
    {
        try
        {
            while (true)
            {
                // The flag is checked once every Const.Interval10, so a quit request is noticed
                // within one interval.
                if (IsQuit) break;
                Thread.Sleep(Const.Interval10);
            }
        }
        catch (Exception e)
        {
            SystemLog.WriteError(e);
        }
    }
}
