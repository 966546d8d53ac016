/*
 * Checks that the updater setting returned for application "100" at version 1.0.0 carries an
 * argument string that the command line parser turns into the expected runtime and application
 * update options.
 */
using CommandLine;
using NorneTia;
using NorneTia.Model.Command;
using Updater;
using Xunit;

namespace Tests;

public class UpdaterTests
{
    [Fact]
    public async Task UpdaterParsesTheUpdateTheServiceFinds()
    {
        Runtime.Ready();
        var setting = CommandClient.GetUpdaterSetting("100", new Version(1, 0, 0), true, Runtime.CloudUrl);
        Assert.Equal(CommandStatus.Succeed, setting.Status);
        Assert.True(setting.IsNeedUpdater);
        Assert.Equal(ModuleName.Updater, setting.Process);

        // The setting holds one argument string, which must be split into separate arguments
        // before the parser can bind them.
        var args = Runtime.SplitArguments(setting.Args);
        // Assert.IsType fails the test on a NotParsed result.
        var options = Assert.IsType<Parsed<Options>>(Parser.Default.ParseArguments<Options>(args)).Value;
        Assert.True(options.Confirmation && options.RuntimeUpdate && options.ApplicationUpdate);
        Assert.Equal(("2", "3.2.0"), (options.RuntimeId, options.RuntimeNewVersion));
        Assert.Equal(("100", "1.0.0", "2.0.0"), (options.ApplicationId, options.ApplicationOldVersion, options.ApplicationNewVersion));
        Assert.Equal($"{Runtime.CloudUrl}/downloads/sample-2.0.0.zip", options.ApplicationDownloadPath);
        Assert.Equal("setup.exe", options.ApplicationSetupFilePath);
    }
}
