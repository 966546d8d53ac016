/*
 * Lowercase names for trial term units from minutes to months; no conversion or validation is done
 * here.
 */
namespace NorneTia;

public static class TrialTermUnit
{
    public static string Min
    {
        get => "min";
    }

    public static string Hour
    {
        get => "hour";
    }

    public static string Day
    {
        get => "day";
    }

    public static string Week
    {
        get => "week";
    }

    public static string Month
    {
        get => "month";
    }
}
