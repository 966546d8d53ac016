/*
 * Checks that the argument strings built for the Login program parse back into Login's Options
 * with the values they were built from, and that a custom-token sign-in can create, find and
 * delete a session. The parse test splits Args with Runtime.SplitArguments before handing them to
 * the CommandLine parser.
 */
using CommandLine;
using Login;
using NorneTia;
using NorneTia.Model.Command;
using Xunit;

namespace Tests;

public class LoginTests
{
    [Fact]
    public async Task LoginParsesTheArgumentsTheServiceGivesIt()
    {
        Runtime.Ready();
        var authN = CommandClient.GetAuthNFormSetting(Runtime.CloudUrl, "https://auth.example/login", "api-key", "Title", "device");
        // Assert.IsType fails the test if parsing produced errors instead of Parsed<Options>.
        var options = Assert.IsType<Parsed<Options>>(Parser.Default.ParseArguments<Options>(Runtime.SplitArguments(authN.Args))).Value;
        Assert.Equal(("AuthN", Runtime.CloudUrl, "device", authN.Key), (options.AuthType, options.ServerUrl, options.DeviceKey, options.TemporaryKey));
        // An AuthN-only argument string carries no application ID.
        Assert.Null(options.ApplicationId);

        var authZ = CommandClient.GetAuthNAndAuthZFormSetting("100", "developer-key", true, "app", "", Runtime.CloudUrl, "https://auth.example/login", "api-key", "Title", "device", true);
        options = Assert.IsType<Parsed<Options>>(Parser.Default.ParseArguments<Options>(Runtime.SplitArguments(authZ.Args))).Value;
        Assert.Equal(("AuthNAndAuthZ", "100", "developer-key", "app"), (options.AuthType, options.ApplicationId, options.DeveloperKey, options.ProcessName));
        Assert.True(options.AutoLogoutOnExit);
        Assert.True(options.OldStyle);
    }

    [Fact]
    public async Task CustomTokenSignInCreatesASession()
    {
        Runtime.Ready();
        // Clears any session left by an earlier test before signing in.
        CommandClient.Deauthentication(Runtime.CloudUrl);
        FirebaseWebApi.Setup();
        var signIn = FirebaseWebApi.SignInWithCustomToken("custom-token-1001", "api-key", Runtime.CloudUrl);
        Assert.Equal(System.Net.HttpStatusCode.OK, signIn.StatusCode);

        // The expiry is given both as a number of seconds and as the UTC time that many seconds
        // from now.
        var created = CommandClient.CreateSession("Bearer " + signIn.Body!.IdToken, signIn.Body.ExpiresIn, DateTime.UtcNow.AddSeconds(signIn.Body.ExpiresIn),
            signIn.Body.RefreshToken, Runtime.CloudUrl, Runtime.DeviceKey, "login-key");
        Assert.Equal(CommandStatus.Succeed, created.Status);
        Assert.Equal(Runtime.Email, created.Session!.User.Email);
        // The temporary key login-key passed to CreateSession is what finds the same session
        // again.
        Assert.Equal(created.Session.SessionId, CommandClient.GetSessionByTemporaryKey("login-key").Session!.SessionId);

        Assert.Equal(CommandStatus.Succeed, CommandClient.DeleteSession(created.Session.SessionId).Status);
        Assert.DoesNotContain(CommandClient.GetSessions().Sessions, s => s.SessionId == created.Session.SessionId);
    }
}
