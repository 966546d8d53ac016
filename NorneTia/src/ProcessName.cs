/*
 * Process names without the .exe extension, matching the file names in ModuleName; Util.RunService
 * looks up Service.
 */
namespace NorneTia;

public class ProcessName
{
    public static string Agent
    {
        get => "PribedexAgent3";
    }

    public static string Service
    {
        get => "PribedexRuntime3";
    }

    public static string Console
    {
        get => "PribedexConsole3";
    }

    public static string Login
    {
        get => "PribedexLogin3";
    }

    public static string Updater
    {
        get => "PribedexUpdater3";
    }
}
