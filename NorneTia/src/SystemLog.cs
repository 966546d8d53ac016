/*
 * Writes leveled log lines from every runtime process into one daily file in the Log folder. When
 * IsLogging is set, warnings and errors are also mirrored to the Windows Event Log. Each public
 * method prefixes the message with the process name, caller file, member and line, which the
 * caller-info attributes fill in. WriteLog creates the folder and the day's file as needed, prunes
 * old files and appends one timestamped line. Debug output and error stack traces depend on
 * Const.DebugLog and Const.TraceLog.
 */
using CommonUtil;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Text;
using System.Runtime.CompilerServices;

namespace NorneTia;

[SupportedOSPlatform("windows")]
public static class SystemLog
{
    public static bool IsLogging { get; set; }

    private static string GetFilePath()
    {
        // Named by the local date, so writes roll over to a new file at local midnight, and all
        // processes share one file per day.
        return Path.Combine(PribedexDirectory.Log, "pribedex_runtime_" + DateTimeUtil.LocalNow().ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
    }

    public static void WriteInfo(string msg, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string methodName = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        var logmsg = CreateLogMessage(callerFilePath, methodName, callerLineNumber, msg);
        // Info lines go only to the file, never to the Event Log.
        WriteLog(LogLevel.INFO, logmsg);
    }

    public static void WriteWarning(string msg, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string methodName = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        var logmsg = CreateLogMessage(callerFilePath, methodName, callerLineNumber, msg);
        if (IsLogging)
        {
            EventLog.WriteEntry(Const.ServiceName, logmsg, EventLogEntryType.Warning);
        }

        WriteLog(LogLevel.WARNING, logmsg);
    }

    public static void WriteError(string msg, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string methodName = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        var logmsg= CreateLogMessage(callerFilePath, methodName, callerLineNumber, msg);
        if (IsLogging)
        {
            EventLog.WriteEntry(Const.ServiceName, logmsg, EventLogEntryType.Error);
        }

        WriteLog(LogLevel.ERROR, logmsg);

        if (Const.TraceLog)
        {
            // Environment.StackTrace is the current call stack, including this logging method,
            // because no exception is at hand here.
            WriteLog(LogLevel.TRACELOG, Environment.StackTrace ?? "");
        }
    }

    public static void WriteError(Exception e, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string methodName = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        // Only e.Message goes into the line; the exception's own stack trace follows as a separate
        // TRACELOG line when tracing is on.
        var logmsg = CreateLogMessage(callerFilePath, methodName, callerLineNumber, e.Message);
        if (IsLogging)
        {
            EventLog.WriteEntry(Const.ServiceName, logmsg, EventLogEntryType.Error);
        }

        WriteLog(LogLevel.ERROR, logmsg);

        if (Const.TraceLog)
        {
            WriteLog(LogLevel.TRACELOG, e.StackTrace ?? "");
        }
    }

    public static void WriteDebug(string msg, [CallerFilePath] string callerFilePath = "", [CallerMemberName] string methodName = "", [CallerLineNumber] int callerLineNumber = 0)
    {
        // The message is built only when the debug marker file exists, so a disabled debug call
        // costs one file check.
        if (Const.DebugLog)
        {
            var logmsg = CreateLogMessage(callerFilePath, methodName, callerLineNumber, msg);
            WriteLog(LogLevel.DEBUG, logmsg);
        }
    }

    private static string CreateLogMessage(string filePath, string methodName, int lineNumber, string message)
    {
        return $"[{Process.GetCurrentProcess().ProcessName} {Path.GetFileNameWithoutExtension(filePath)}] {methodName} {lineNumber}:{message}";
    }

    private static void WriteLog(LogLevel level, string msg)
    {
        try
        {
            FileUtil.CreateDirectory(PribedexDirectory.Log);
            string filename = GetFilePath();
            if (!File.Exists(filename))
            {
                // Runs only when the day's file is new; the handle is closed at once before
                // FileUtil adds the Modify rule for Everyone.
                File.Create(filename).Close();
                FileUtil.AddRuleToEveryone(filename, FileSystemRights.Modify, true);
            }

            // Pruning runs on every write, so each log call also lists the Log folder.
            CheckOldLogfile();

            string str = $"{DateTimeUtil.LocalNow().ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture)} {level.ToString()} {msg}";
            // Append mode with FileShare.ReadWrite lets several processes write the file; the
            // stream is opened and closed per line.
            using (FileStream fs = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    sw.WriteLine(str);
                }
            }
        }
        catch
        {
        }
    }

    private static void CheckOldLogfile()
    {
        try
        {
            uint daysAgo = 1;

            DirectoryInfo di = new DirectoryInfo(PribedexDirectory.Log);
            // The cutoff is local midnight one day back: on the 10th, files last written before
            // the 9th at 00:00 are deleted, so yesterday's and today's files survive.
            DateTime criterion = DateTime.Today.AddDays(-daysAgo);
            foreach (FileInfo file in di.GetFiles())
            {
                // This is a substring match, so any file in the folder whose name contains the
                // prefix can be deleted.
                if (file.Name.Contains("pribedex_runtime_"))
                {
                    if (file.LastWriteTime < criterion)
                    {
                        file.Delete();
                    }
                }
            }
        }
        catch {}
    }

    private enum LogLevel
    {
        ERROR,
        WARNING,
        INFO,
        DEBUG,
        TRACELOG
    }
}
