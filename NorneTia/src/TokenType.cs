/*
 * Defines the token type strings and a converter that normalizes input to them.
 */
using CommonUtil;

namespace NorneTia;

/// <summary>
/// Token types as stored in PribedexLicense.LicenseTokenType. Only Borrow and Standalone are
/// recorded in the returned-license history.
/// </summary>
public static class TokenType
{
    public static string None
    {
        get => "none";
    }

    public static string Borrow
    {
        get => "borrow";
    }

    public static string Network
    {
        get => "network";
    }

    public static string Standalone
    {
        get => "standalone";
    }

    public static string Trial
    {
        get => "trial";
    }

    public static string StringToTokenType(string type)
    {
        // Matching is case-insensitive and returns the lowercase constant, so "Borrow" becomes
        // "borrow".
        if (type.CompareNoCase(None))
        {
            return None;
        }

        if (type.CompareNoCase(Network))
        {
            return Network;
        }

        if (type.CompareNoCase(Borrow))
        {
            return Borrow;
        }

        if (type.CompareNoCase(Standalone))
        {
            return Standalone;
        }

        if (type.CompareNoCase(Trial))
        {
            return Trial;
        }

        // Anything matching none of the five names falls back to Network, so "floating" gives
        // "network"; None comes back only for an explicit match.
        return Network;
    }
}
