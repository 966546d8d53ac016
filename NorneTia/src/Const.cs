/*
 * Holds the fixed identifiers, timing values, limits, file paths and configuration names shared by
 * the runtime's processes. Members written with => are recomputed on every read. Static fields
 * with initializers are fixed once, when the class is first used. The settable properties can be
 * changed at run time. DebugLog and TraceLog are switches driven by marker files in the Agent
 * folder, and SystemLog checks them on each call.
 */
using CommonUtil;
using System.Runtime.Versioning;

namespace NorneTia;

/// <summary>
/// Windows-only because the paths resolve through PribedexDirectory and the machine-wide data
/// folder.
/// </summary>
[SupportedOSPlatform("windows")]
public class Const
{
    public const string AgentServerID = "PribedexRuntimeAgent3";

    public const string ConsoleServerID = "PribedexRuntimeConsole3";

    public const string CommandServerID = "PribedexRuntimeService3";

    /// <summary>
    /// Timing values are milliseconds, so 5 * 1000 is five seconds; Interval5, Interval10 and
    /// ConnectionCheckTrials are settable properties, so their current values can differ from these
    /// defaults.
    /// </summary>
    public const int Interval1 = 1000;

    public static int Interval5 { get; set; } = 5 * 1000;

    public const int Interval3 = 3 * 1000;

    public static int Interval10 { get; set; } = 10 * 1000;

    public const int Timeout = 15 * 1000;

    public const int MaxServerInstances = 4;

    public const int MaxThreadPool = 200;

    public const int MinThreadPool = 20;

    public static string ServiceName => ApplicationName;

    public static string ApplicationId => "2";

    public static string ApplicationName => "PribedexRuntime3";

    public static string IconFile => Path.Combine(PribedexDirectory.Root, "Pribedex.ico");

    /// <summary>
    /// The path is fixed when the class is initialized, but DebugLog checks for the file on every
    /// access, so creating or deleting it switches debug output on or off without a restart;
    /// WriteTraceLogFile works the same way for TraceLog.
    /// </summary>
    public static string WriteDebugLogFile = Path.Combine(PribedexDirectory.Agent, "WriteDebugLog");

    public static string WriteTraceLogFile = Path.Combine(PribedexDirectory.Agent, "WriteTraceLog");

    public static bool DebugLog => FileUtil.ExistsFile(WriteDebugLogFile);

    public static bool TraceLog => FileUtil.ExistsFile(WriteTraceLogFile);

    public static string PribedexBalloonDir = PribedexDirectory.Console;

    public static string PribedexBalloonFileNamePrefix = "PribedexBalloon";

    public static char PribedexBalloonFileNameSeparator = '_';

    public static string ConsoleDialogShowFileName = "DialogShow";

    /// <summary>
    /// Static field initializers run in textual order, so this path captures
    /// ConsoleDialogShowFileName as it is at start-up; later assignments to that field do not
    /// change it.
    /// </summary>
    public static string ConsoleDialogShow = Path.Combine(PribedexDirectory.Console, Const.ConsoleDialogShowFileName);

    public static string UserConfigFileName => "PribedexRuntime.ini";

    public static string UserConfigFile => Path.Combine(PribedexDirectory.ApplicationData, UserConfigFileName);

    public static DateTime TermBaseDT = new DateTime(2018, 2, 9);

    public static int ConnectionCheckTrials { get; set; } = 10;

    public static string SecSystem => "System";

    public static string LanguageConfig => "LanguageConfig";

    public static string BrowserExecutableFolder => "WebView";

    public static string PipeClientStreamTimeOut => "ClientTimeOut";

    public static string UseAuthPribedexDomain => "UseAuthPribedexDomain";

    public static string UseDefaultBrowser => "UseDefaultBrowser";

    public const string SystemShutdownCmd = "NorneTiaDown";
}
