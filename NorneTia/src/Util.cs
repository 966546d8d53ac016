/*
 * One helper creates the Session, Agent and Console data folders; the other reports whether any
 * process named ProcessName.Service is running.
 */
using CommonUtil;
using System.Runtime.Versioning;

namespace NorneTia;

[SupportedOSPlatform("windows")]
public static class Util
{
    public static void CreateAppDirectory()
    {
        FileUtil.CreateDirectory(PribedexDirectory.Session);
        FileUtil.CreateDirectory(PribedexDirectory.Agent);
        FileUtil.CreateDirectory(PribedexDirectory.Console);
    }

    public static bool RunService()
    {
        return ProcessUtil.Exist(ProcessName.Service);
    }
}
