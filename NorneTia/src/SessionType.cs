/*
 * Session type strings; ReturnedLicenseHistoryFile compares against them case-insensitively and
 * records only Auth.
 */
namespace NorneTia;

public static class SessionType
{
    public static string Auth
    {
        get => "auth";
    }

    public static string Trial
    {
        get => "trial";
    }

    public static string SuperKey
    {
        get => "super-key";
    }
}
