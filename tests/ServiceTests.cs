/*
 * Drives the installed service through Runtime.Run switches and checks the results with
 * ServiceController, the file system and CommandClient. Uninstall and install, stop and start, and
 * restart each wait for the service state before checking, and every test starts with
 * Runtime.Ready.
 */
using System.ServiceProcess;
using NorneTia;
using NorneTia.Model.Command;
using Xunit;

namespace Tests;

public class ServiceTests
{
    /// <summary>
    /// Startup-folder shortcut that install creates and uninstall removes.
    /// </summary>
    private static string Shortcut => Path.Combine(PribedexDirectory.Startup, "PribedexAgent3.lnk");

    [Fact]
    public async Task UninstallRemovesTheServiceAndInstallPutsItBack()
    {
        Runtime.Ready();

        Runtime.Run("/u");
        Assert.False(Runtime.ServiceExists);
        Assert.False(File.Exists(Shortcut));
        // Uninstall also deletes the stored session folder and ends the Agent process.
        Assert.False(Directory.Exists(Path.Combine(PribedexDirectory.ApplicationData, "Session")));
        Assert.False(CommonUtil.ProcessUtil.Exist(ProcessName.Agent));

        Runtime.Run("/i");
        using var service = new ServiceController(Const.ServiceName);
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        Assert.True(File.Exists(Shortcut));
        var ini = new CommonUtil.IniFile(Const.UserConfigFile);
        Assert.Equal("true", ini.GetValue(Const.SecSystem, Const.UseAuthPribedexDomain, ""));
        // Install writes default user settings: UseAuthPribedexDomain set to true and
        // PipeClientStreamTimeOut set to 0.
        Assert.Equal(0, ini.GetValue(Const.SecSystem, Const.PipeClientStreamTimeOut, -1));
        Runtime.Ready();
    }

    [Fact]
    public async Task StopAndStartSwitchesControlTheService()
    {
        Runtime.Ready();
        using var service = new ServiceController(Const.ServiceName);
        Runtime.Run("/stop");
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        Runtime.Run("/start");
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        // The Running status alone is not relied on; the test polls until GetSessions succeeds,
        // which shows that commands are served again.
        Runtime.WaitFor(() => CommandClient.GetSessions().Status == CommandStatus.Succeed);
    }

    [Fact]
    public async Task ScanRuntimeReachesTheServiceWithAStableDeviceKey()
    {
        Runtime.Ready();
        var response = CommandClient.ScanRuntime(Environment.UserName, null);
        Assert.NotEmpty(response.DeviceKey);
        // The device key stays the same for one user across calls but differs for another user
        // name.
        Assert.Equal(response.DeviceKey, CommandClient.ScanRuntime(Environment.UserName, null).DeviceKey);
        Assert.NotEqual(response.DeviceKey, CommandClient.ScanRuntime("another-user", null).DeviceKey);
    }

    [Fact]
    public async Task CommandsAreRefusedWithoutTheSignatureMarker()
    {
        Runtime.Ready();
        // Without the marker file every command fails with PribedexSignatureError; finally
        // recreates it empty before recovery is checked.
        File.Delete(Runtime.SignatureMarker);
        try
        {
            Assert.Equal(CommandStatus.PribedexSignatureError, CommandClient.GetSessions().Status);
        }
        finally
        {
            File.WriteAllText(Runtime.SignatureMarker, string.Empty);
        }
        Assert.Equal(CommandStatus.Succeed, CommandClient.GetSessions().Status);
    }

    [Fact]
    public async Task SessionIsRestoredAtTheNextStartFromItsFileOrTheRegistry()
    {
        Runtime.Ready();
        var signIn = CommandClient.Authentication(Runtime.Email, Runtime.Password, Runtime.CloudUrl, Runtime.DeviceKey);
        Assert.Equal(CommandStatus.Succeed, signIn.Status);
        var session = signIn.Session!;

        Runtime.Run("/restart");
        // Polls until the restarted service answers for the same session ID.
        Runtime.WaitFor(() => CommandClient.GetSessionBySessionId(session.SessionId).Status == CommandStatus.Succeed);
        Assert.Equal(Runtime.Email, CommandClient.GetSessionBySessionId(session.SessionId).Session!.User.Email);

        // Without its file, the session comes back from the registry and its file is written again.
        Runtime.Run("/stop");
        File.Delete(session.FilePath);
        Runtime.Run("/start");
        Runtime.WaitFor(() => CommandClient.GetSessionBySessionId(session.SessionId).Status == CommandStatus.Succeed);
        Assert.True(File.Exists(session.FilePath));

        // Signs out so the restored session does not carry into other tests.
        Assert.Equal(CommandStatus.Succeed, CommandClient.Deauthentication(Runtime.CloudUrl).Status);
    }
}
