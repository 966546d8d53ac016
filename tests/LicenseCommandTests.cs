using Microsoft.Win32;
using Newtonsoft.Json;
using NorneTia;
using NorneTia.Model.Command;
using NorneTia.Model.Entity;
using NorneTia.Model.File;
using Xunit;

namespace Tests;

/// <summary>
/// Licence, offline-file and update commands, through CommandClient. The cloud stand-in grants no
/// licence, so each licence job runs up to its check and the refusal is its result.
/// </summary>
public class LicenseCommandTests
{
    /// <summary>
    /// Shared by every request and every licence the tests build, so file contents and commands
    /// name the same application.
    /// </summary>
    private const string ApplicationId = "100", DeveloperKey = "developer-key";

    /// <summary>Records in the registry, as the Service does, what an earlier import or trial left behind.</summary>
    private static void RecordEarlier(string subKey, string name, int value)
    {
        // The value name is stored encrypted after hyphens are removed, so "token-c" is recorded
        // under the encrypted form of "tokenc".
        using var key = Registry.LocalMachine.CreateSubKey(subKey);
        key.SetValue(CommonUtil.FileUtil.Encryption(name.Replace("-", string.Empty)), value);
    }

    /// <summary>
    /// Builds a licence valid for 30 more days that lists only the test application, with an
    /// application set ID made from the token, for example "set-trial-token".
    /// </summary>
    private static PribedexLicense License(string token, string tokenType, bool isTrial) => new()
    {
        LicenseToken = token, LicenseTokenType = tokenType, LicenseName = "Sample License", ApplicationSetId = "set-" + token, IsTrial = isTrial,
        LicenseEndAt = DateTime.UtcNow.AddDays(30), Applications = [new() { ApplicationId = ApplicationId, DeveloperKey = DeveloperKey, ApplicationName = "Sample" }]
    };

    [Fact]
    public async Task LicenseRefusedByTheServerIsLoggedAsAFailure()
    {
        var session = Runtime.SignIn();
        var deviceKey = Runtime.DeviceKey;
        // An empty log file gets its columns again.
        var failureLog = Path.Combine(PribedexDirectory.System, "FailureLog.csv");
        Directory.CreateDirectory(PribedexDirectory.System);
        File.WriteAllText(failureLog, string.Empty);
        Assert.Equal(CommandStatus.LicenseNotAvailable,
            CommandClient.Authorization(session.SessionId, ApplicationId, DeveloperKey, TokenType.Network, false, "app", deviceKey, Runtime.CloudUrl).Status);
        // The failure row holds the status, the server URL, 1001 and the application ID,
        // comma-separated in that order.
        Assert.Contains($"{CommandStatus.LicenseNotAvailable},{Runtime.CloudUrl},1001,{ApplicationId}", File.ReadAllText(failureLog));

        Assert.Equal(CommandStatus.LicenseNotAvailable,
            CommandClient.AuthNAndAuthZ(Runtime.Email, Runtime.Password, ApplicationId, DeveloperKey, TokenType.Network, false, "app", Runtime.CloudUrl, deviceKey).Status);
        // Signs out so no session carries over into later tests.
        Assert.Equal(CommandStatus.Succeed, CommandClient.Deauthentication(Runtime.CloudUrl).Status);
    }

    [Fact]
    public async Task CommandsOnALicenseTheRuntimeDoesNotHoldAreRefused()
    {
        var session = Runtime.SignIn();
        // Each command names a token or application the runtime holds no licence for, and each
        // command has its own refusal status (AccountNotFound, LicenseError, LicenseNotFound or
        // Failed), which the test pins one by one.
        Assert.Equal(CommandStatus.AccountNotFound, CommandClient.Reauthorization(ApplicationId, DeveloperKey, false, "app").Status);
        Assert.Equal(CommandStatus.LicenseError, CommandClient.CheckLicenseToken("no-such-token").Status);
        Assert.Equal(CommandStatus.LicenseNotFound, CommandClient.Deauthorization("no-such-token").Status);
        Assert.Equal(CommandStatus.LicenseNotFound, CommandClient.DeauthorizationApplication("no-such-token", ApplicationId).Status);
        Assert.Equal(CommandStatus.Failed, CommandClient.BorrowLicense("no-such-token", DateTime.UtcNow.AddDays(7)).Status);
        Assert.Equal(CommandStatus.Failed, CommandClient.ReturnLicense("no-such-token").Status);
        Assert.Equal(CommandStatus.Failed, CommandClient.DeleteSessionLicense(session.SessionId, "no-such-token").Status);
        Assert.Equal(CommandStatus.LicenseNotFound, CommandClient.ExportDeactivationFile("no-such-token").Status);
        Assert.Equal(CommandStatus.Succeed, CommandClient.Deauthentication(Runtime.CloudUrl).Status);
    }

    [Fact]
    public async Task SeedFileCarriesTheRequestForOfflineActivation()
    {
        Runtime.Ready();
        var endAt = new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc);
        var response = CommandClient.ExportSeedFile(ApplicationId, DeveloperKey, TokenType.Borrow, Runtime.Email, Runtime.Password, "device", endAt, new() { ["company"] = "Example" });
        Assert.Equal(CommandStatus.Succeed, response.Status);
        var seed = JsonConvert.DeserializeObject<Seed>(response.Content)!;
        // The seed echoes the application, developer key and device key it was asked for, and
        // holds the end time as UTC text ending in Z.
        Assert.Equal((ApplicationId, DeveloperKey, "device", "2027-01-31T00:00:00Z"), (seed.ApplicationId, seed.DeveloperKey, seed.DeviceKey, seed.TokenEndAt));
    }

    [Fact]
    public async Task ActivationFilesForAnotherDeviceOrApplicationOrAlreadyImportedAreRefused()
    {
        Runtime.Ready();
        var deviceKey = Runtime.DeviceKey;
        // Builds an activation file body in which only the device key and token vary between the
        // cases below.
        string Content(string device, string token) => JsonConvert.SerializeObject(new Activation { DeviceKey = device, ServerUrl = Runtime.CloudUrl, License = License(token, TokenType.Borrow, false) });
        CommandStatus Import(string content, string applicationId) => CommandClient.ImportActivationFile("key", content, applicationId, false, "app", deviceKey, DeveloperKey).Status;

        // A file made for another device and a file whose licence does not list the requested
        // application both end as Failed.
        Assert.Equal(CommandStatus.Failed, Import(Content("another-device", "token-a"), ApplicationId));
        Assert.Equal(CommandStatus.Failed, Import(Content(deviceKey, "token-b"), "999"));
        // Marking token-c as already imported makes an otherwise acceptable file be refused with
        // UsedActivationFile.
        RecordEarlier(PribedexRegistry.RegkeyImportedToken, "token-c", 1000000);
        Assert.Equal(CommandStatus.UsedActivationFile, Import(Content(deviceKey, "token-c"), ApplicationId));
    }

    [Fact]
    public async Task UsedTrialIsRefusedAndItsReturnedTokenCanBeDeactivated()
    {
        Runtime.Ready();
        var deviceKey = Runtime.DeviceKey;
        // This device's trial of the application set ended yesterday.
        var license = License("trial-token", TokenType.Trial, true);
        // The recorded value is the number of seconds from Const.TermBaseDT to one day ago, so the
        // trial term lies in the past; the value name joins the application set ID and the
        // developer key.
        RecordEarlier(PribedexRegistry.RegkeyTermTrial, license.ApplicationSetId + DeveloperKey, (int)(DateTime.UtcNow.AddDays(-1) - Const.TermBaseDT).TotalSeconds);

        var trial = JsonConvert.SerializeObject(new Trial { TrialNumber = 7, TrialTermUnit = TrialTermUnit.Day, License = license });
        // Both validating and importing the trial file read that record and refuse with
        // TrialAlreadyUsed.
        Assert.Equal(CommandStatus.TrialAlreadyUsed, CommandClient.ValidateTrialFile(trial, ApplicationId).Status);
        Assert.Equal(CommandStatus.TrialAlreadyUsed, CommandClient.ImportTrialFile("key", trial, ApplicationId, false, "app", deviceKey, Runtime.CloudUrl).Status);

        // A borrowed trial activation of the used trial is given back to the server at once and
        // recorded in the returned-licence history, from which its deactivation file is issued.
        var borrowed = License("borrowed-trial-token", TokenType.Borrow, true);
        // Uses the same application set as the used trial, so the borrowed activation falls under
        // the same trial record.
        borrowed.ApplicationSetId = license.ApplicationSetId;
        var activation = JsonConvert.SerializeObject(new Activation { DeviceKey = deviceKey, ServerUrl = Runtime.CloudUrl, License = borrowed });
        Assert.Equal(CommandStatus.TrialAlreadyUsed, CommandClient.ImportActivationFile("key", activation, ApplicationId, false, "app", deviceKey, DeveloperKey).Status);
        Assert.Contains(ReturnedLicenseHistoryFile.ReadFiles(), h => h.LicenseToken == "borrowed-trial-token");
        var deactivation = CommandClient.ExportDeactivationFile("borrowed-trial-token");
        Assert.Equal(CommandStatus.Succeed, deactivation.Status);
        Assert.Equal("borrowed-trial-token", JsonConvert.DeserializeObject<Deactivation>(deactivation.Content)!.LicenseToken);
    }

    [Fact]
    public async Task LatestVersionComesFromTheServer()
    {
        Runtime.Ready();
        var latest = CommandClient.GetLatestVersion(ApplicationId, Runtime.CloudUrl);
        Assert.Equal(CommandStatus.Succeed, latest.Status);
        Assert.Equal("2.0.0", latest.LatestVersion);
        Assert.Equal(CommandStatus.Failed, CommandClient.GetLatestVersion("999", Runtime.CloudUrl).Status);
    }
}
