/*
 * Sends sign-in and session commands and checks the exact status each returns for good and bad
 * input. Tests that create a session end with Deauthentication, and the authentication test signs
 * out first, so sessions do not carry from one test to the next.
 */
using NorneTia;
using NorneTia.Model.Command;
using Xunit;

namespace Tests;

/// <summary>Sign-in and session commands, through CommandClient against the Service, the Agent and the cloud stand-in.</summary>
public class SessionCommandTests
{
    [Fact]
    public async Task ScanRuntimeReportsWhetherTheConsoleRuns()
    {
        Runtime.Ready();
        var response = CommandClient.ScanRuntime(Environment.UserName, null);
        Assert.True(response.IsActiveAgent);
        // The Agent restarts the Console, which does not stay up under Wine (WPF).
        Assert.Equal(response.IsActiveConsole ? CommandStatus.Succeed : CommandStatus.PribedexConsoleNotFound, response.Status);
    }

    [Fact]
    public async Task ValidateInputChecksEachFieldsLimitAndFormat()
    {
        Runtime.Ready();
        CommandStatus Check(CommandRequestValidateInput request) => CommandClient.ValidateInput(request).Status;
        // One request with every field present and in range passes; the Has flags choose which
        // fields are checked, so each failing case below sets only one field.
        Assert.Equal(CommandStatus.Succeed, Check(new() { HasDeveloperKey = true, DeveloperKey = "key", HasApplicationId = true, ApplicationId = "100",
            HasEmail = true, Email = "a@b", HasPassword = true, Password = "p", HasProcessName = true, ProcessName = "app",
            HasBorrowTermDate = true, BorrowTermDate = "2026-12-31T00:00:00Z", HasServerUrl = true, ServerUrl = Runtime.CloudUrl }));
        Assert.Equal(CommandStatus.DeveloperKeyLimitError, Check(new() { HasDeveloperKey = true, DeveloperKey = new string('k', 51) }));
        // Application ID 0 and a non-numeric ID give the same limit error rather than a format
        // error.
        Assert.Equal(CommandStatus.ApplicationIdLimitError, Check(new() { HasApplicationId = true, ApplicationId = "0" }));
        Assert.Equal(CommandStatus.ApplicationIdLimitError, Check(new() { HasApplicationId = true, ApplicationId = "abc" }));
        // An empty email is a limit error, while a non-empty one without an at sign is a format
        // error; server URLs split the same way.
        Assert.Equal(CommandStatus.EmailAddressLimitError, Check(new() { HasEmail = true, Email = "" }));
        Assert.Equal(CommandStatus.EmailAddressFormatError, Check(new() { HasEmail = true, Email = "no-at-sign" }));
        Assert.Equal(CommandStatus.PasswordLimitError, Check(new() { HasPassword = true, Password = new string('p', 257) }));
        Assert.Equal(CommandStatus.ProcessNameLimitError, Check(new() { HasProcessName = true, ProcessName = new string('p', 257) }));
        // A date given as day/month/year instead of the ISO UTC form fails as a limit error.
        Assert.Equal(CommandStatus.BorrowTermDateLimitError, Check(new() { HasBorrowTermDate = true, BorrowTermDate = "31/12/2026" }));
        Assert.Equal(CommandStatus.ServerUrlLimitError, Check(new() { HasServerUrl = true, ServerUrl = "" }));
        Assert.Equal(CommandStatus.ServerUrlFormatError, Check(new() { HasServerUrl = true, ServerUrl = "not a url" }));
    }

    [Fact]
    public async Task PingReachesTheCloudThroughTheAgent()
    {
        Runtime.Ready();
        Assert.Equal(CommandStatus.Succeed, CommandClient.Ping(Runtime.CloudUrl).Status);
        // Port 9 on loopback is expected to have no listener, so the ping through the Agent fails.
        Assert.NotEqual(CommandStatus.Succeed, CommandClient.Ping("http://127.0.0.1:9").Status);
    }

    [Fact]
    public async Task AuthenticationWithAWrongPasswordIsRefused()
    {
        Runtime.Ready();
        CommandClient.Deauthentication(Runtime.CloudUrl);
        Assert.Equal(CommandStatus.AccountNotMatched, CommandClient.Authentication(Runtime.Email, "wrong", Runtime.CloudUrl, Runtime.DeviceKey).Status);
    }

    [Fact]
    public async Task SessionIsFoundByEachLookupAndItsTokensRefresh()
    {
        var session = Runtime.SignIn();
        var deviceKey = Runtime.DeviceKey;
        // The access token is looked up by session ID together with device key, and an unknown
        // session gives AccountNotFound.
        Assert.Equal(CommandStatus.Succeed, CommandClient.GetAccessToken(session.SessionId, deviceKey).Status);
        Assert.Equal(CommandStatus.AccountNotFound, CommandClient.GetAccessToken("no-such-session", deviceKey).Status);

        Assert.Contains(CommandClient.GetSessions().Sessions, s => s.SessionId == session.SessionId);
        Assert.Equal(session.SessionId, CommandClient.GetSessionBySessionId(session.SessionId).Session!.SessionId);
        Assert.Equal(session.SessionId, CommandClient.GetSessionByServerUrl(Runtime.CloudUrl).Session!.SessionId);
        // No licence is ever granted, so the lookups by application find nothing.
        Assert.Equal(CommandStatus.AccountNotFound, CommandClient.GetSessionByDeveloperKeyAndApplicationId("developer-key", "100").Status);
        Assert.Equal(CommandStatus.AccountNotFound, CommandClient.GetSessionBySessionIdAndApplicationSetId(session.SessionId, "set-1").Status);

        // CheckAuth with this device key succeeds and binds temp-key to the session, which
        // GetSessionByTemporaryKey then finds; another device key fails.
        Assert.Equal(CommandStatus.Succeed, CommandClient.CheckAuth(AuthType.AuthN.ToString(), deviceKey, Runtime.CloudUrl, temporaryKey: "temp-key").Status);
        Assert.Equal(CommandStatus.Failed, CommandClient.CheckAuth(AuthType.AuthN.ToString(), "other-device", Runtime.CloudUrl).Status);
        Assert.Equal(session.SessionId, CommandClient.GetSessionByTemporaryKey("temp-key").Session!.SessionId);
        Assert.Equal(CommandStatus.AccountNotFound, CommandClient.GetSessionByTemporaryKeyAndApplicationId("temp-key", "100").Status);

        var refreshed = CommandClient.RefreshSession(session.SessionId);
        Assert.Equal(CommandStatus.Succeed, refreshed.Status);
        // A refresh issues a new access token for the same user.
        Assert.NotEqual(session.AccessToken, refreshed.Session!.AccessToken);
        Assert.Equal(Runtime.Email, refreshed.Session.User.Email);

        Assert.Equal(CommandStatus.Succeed, CommandClient.Deauthentication(Runtime.CloudUrl).Status);
        // After sign-out the session ID no longer resolves.
        Assert.Equal(CommandStatus.AccountNotFound, CommandClient.GetSessionBySessionId(session.SessionId).Status);
    }
}
