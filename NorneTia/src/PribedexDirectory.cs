/*
 * Resolves the install folder and the machine-wide data folders on each access; nothing here
 * creates directories. Root is the entry assembly's folder, or empty when there is none. Every
 * folder except Startup sits under CommonApplicationData in a subfolder named by
 * Const.ApplicationName.
 */
using System.Reflection;
using System.Runtime.Versioning;

namespace NorneTia;

[SupportedOSPlatform("windows")]
public class PribedexDirectory
{
    public static string Root => Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty;
    public static string ApplicationData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), NorneTia.Const.ApplicationName);
    public static string Startup => Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
    public static string Session => Path.Combine(ApplicationData, "Session");
    public static string Agent => Path.Combine(ApplicationData, "Agent");
    public static string Console => Path.Combine(ApplicationData, "Console");
    public static string Log => Path.Combine(ApplicationData, "Log");
    public static string System => Path.Combine(ApplicationData, "System");
    public static string History => Path.Combine(ApplicationData, "History");
}
