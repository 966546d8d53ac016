/*
 * Builds full paths to executables and libraries beside the entry assembly in
 * PribedexDirectory.Root, recombining them on every read. If Root is empty, Path.Combine yields
 * the bare file name, which resolves against the current directory.
 */
using System.Runtime.Versioning;

namespace NorneTia;

[SupportedOSPlatform("windows")]
public class ModuleName
{
    public static string Agent
    {
        get => Path.Combine(PribedexDirectory.Root, "PribedexAgent3.exe");
    }

    public static string Service
    {
        get => Path.Combine(PribedexDirectory.Root, "PribedexRuntime3.exe");
    }

    public static string Console
    {
        get => Path.Combine(PribedexDirectory.Root, "PribedexConsole3.exe");
    }

    public static string Updater
    {
        get => Path.Combine(PribedexDirectory.Root, "PribedexUpdater3.exe");
    }

    public static string Login
    {
        get => Path.Combine(PribedexDirectory.Root, "PribedexLogin3.exe");
    }

    public static string Bs
    {
        get => Path.Combine(PribedexDirectory.Root, "Bs.dll");
    }

    public static string Bsum32
    {
        get => Path.Combine(PribedexDirectory.Root, "BsUm32.dll");
    }

    /// <summary>
    /// The 64-bit entry maps to BsUm.dll with no suffix, while the 32-bit entry's file name ends in
    /// 32.
    /// </summary>
    public static string Bsum64
    {
        get => Path.Combine(PribedexDirectory.Root, "BsUm.dll");
    }
}
