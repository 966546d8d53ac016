using System.Diagnostics;
using System.ServiceProcess;
using NorneTia;
using Xunit;

// The tests run one at a time: they share the installed runtime. Each test is an async Task, so a
// failed assertion is kept in its task rather than thrown back through the reflection call;
// under Wine, that throw left the test program hanging at the next test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The installed runtime under Wine: the programs published beside this test program, the
/// service, the Agent started as the logon shortcut would, and the cloud stand-in at CLOUD_URL
/// (started by tests/run).
/// </summary>
public static class Runtime
{
    public static string CloudUrl => Environment.GetEnvironmentVariable("CLOUD_URL") ?? "http://127.0.0.1:5080";

    public const string Email = "user@example.com";
    public const string Password = "correct-password";

    public static string SignatureMarker => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "4030D8A6-7581-4592-9F8E-D96D0A21B4B4");

    public static string DeviceKey => CommandClient.ScanRuntime(Environment.UserName, null).DeviceKey;

    public static bool ServiceExists => ServiceController.GetServices().Any(s => s.ServiceName == Const.ServiceName);

    /// <summary>Runs the service program with a switch (/i, /u, /start, /stop, /restart) and waits for it.</summary>
    public static void Run(string switchArgument)
    {
        using var process = Process.Start(ModuleName.Service, switchArgument)!;
        Assert.True(process.WaitForExit(120_000));
    }

    /// <summary>Installs and starts the runtime if it is not, starts the Agent, and points the Agent at the cloud stand-in.</summary>
    public static void Ready()
    {
        if (!File.Exists(SignatureMarker))
        {
            File.WriteAllText(SignatureMarker, string.Empty);
        }
        var cloud = new Uri(CloudUrl);
        Assert.True(TaltaTia.DraleTra.SaveProxyData(true, cloud.Host, cloud.Port, string.Empty, string.Empty));
        if (!ServiceExists)
        {
            Run("/i");
        }
        using (var service = new ServiceController(Const.ServiceName))
        {
            if (service.Status != ServiceControllerStatus.Running)
            {
                Run("/start");
            }
        }
        WaitFor(() => CommandClient.GetSessions().Status == NorneTia.Model.Command.CommandStatus.Succeed);
        if (!CommonUtil.ProcessUtil.Exist(ProcessName.Agent, ModuleName.Agent))
        {
            Process.Start(ModuleName.Agent)?.Dispose();
        }
        WaitFor(() => AgentClient.IsAgentPipeAvailable().StatusCode == System.Net.HttpStatusCode.OK);
    }

    /// <summary>Signs the test account in through the installed runtime.</summary>
    public static NorneTia.Model.Entity.Session SignIn()
    {
        Ready();
        var response = CommandClient.Authentication(Email, Password, CloudUrl, DeviceKey);
        Assert.Equal(NorneTia.Model.Command.CommandStatus.Succeed, response.Status);
        return response.Session!;
    }

    /// <summary>Splits the argument text the Service returns, quoted values, as Windows splits a command line.</summary>
    public static string[] SplitArguments(string args) => System.Text.RegularExpressions.Regex.Matches(args, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();

    public static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(500);
        }
    }
}
