/*
 * Routes license, usage and failure records to their own log classes, flattening sessions,
 * licenses and applications into the plain fields those classes take. Each log property builds a
 * fresh instance on every access, so no log object or loaded state is shared between calls.
 * Failures in the writers go to SystemLog instead of reaching the caller, and a failed status
 * lookup yields the None value.
 */
using System.Runtime.Versioning;

using NorneTia;
using NorneTia.Model.Command;
using NorneTia.Model.Entity;

namespace Service.DataLogs;

[SupportedOSPlatform("windows")]
public static class LogManager
{
    /// <summary>
    /// Built anew on each read, so nothing carries over from one call to the next.
    /// </summary>
    private static LicenseLog LicenseLog
    {
        get { return new();}
    }

    /// <summary>
    /// A new UsageLog reloads its CSV file in its constructor, so each write starts from what is
    /// currently on disk.
    /// </summary>
    private static UsageLog UsageLog
    {
        get { return new();}
    }

    private static FailureLog FailureLog
    {
        get { return new();}
    }

    public static void WriteLicenseLog(CommandStatus status, Session session, PribedexLicense license)
    {
        try
        {
            // The status enum is stored by its name, through ToString.
            LicenseLog
                .WriteLicenseLog(license.LicenseToken
                               , status.ToString()
                               , session.ServerUrl
                               , session.User.UserId
                               , license.LicenseId
                               , license.LicenseName
                               , license.LicenseTokenType
                               , license.LicenseTokenStatus
                               , license.TokenStartAt
                               , license.TokenEndAt);
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
        }
    }

    public static void WriteUsageLog(Session session, PribedexLicense license, PribedexApplication application)
    {
        try
        {
            // The session access token is passed along because UsageLog needs it to post usage to
            // the server.
            UsageLog
                .WriteUsageLog(session.AccessToken
                             , license.LicenseToken
                             , license.LicenseTokenType
                             , session.ServerUrl
                             , session.User.UserId
                             , application.ApplicationId
                             , application.ApplicationName
                             , application.Grade
                             , application.UsageStartAt
                             , application.UsageEndAt);
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
        }
    }

    public static void WriteFailureLog(CommandStatus status, string serverUrl, string? userId, string? applicationId)
    {
        try
        {
            // The user and application ids may be null and are passed on unchanged.
            FailureLog
                .WriteFailureLog(status.ToString()
                               , serverUrl
                               , userId
                               , applicationId);
        }
        catch (Exception ex)
        {
            SystemLog.WriteError(ex);
        }
    }

    public static string GetLicenseTokenStatus(string licenseToken)
    {
        try
        {
            return LicenseLog.GetLicenseTokenStatus(licenseToken);
        }
        catch
        {
        }

        // Any exception, including one thrown while constructing the log, falls through to here,
        // so callers always get a status string.
        return LicenseTokenStatusValue.None;
    }
}
