namespace NorneTia;

/// <summary>
/// Values for PribedexLicense.LicenseTokenStatus, which defaults to None. NotResponding uses a
/// hyphen, so match these exact strings.
/// </summary>
public class LicenseTokenStatusValue
{
    public static string None
    {
        get => "none";
    }

    public static string Use
    {
        get => "use";
    }

    public static string Returned
    {
        get => "returned";
    }

    public static string Exported
    {
        get => "exported";
    }

    public static string Expired
    {
        get => "expired";
    }

    public static string Invalidate
    {
        get => "invalidate";
    }

    public static string Disconnection
    {
        get => "disconnection";
    }

    public static string NotResponding
    {
        get => "not-responding";
    }

    public static string Error
    {
        get => "error";
    }
}
