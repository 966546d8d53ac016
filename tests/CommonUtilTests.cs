/*
 * Exercises CommonUtil helpers directly: IniFile, ParseUtil, DataTableUtil, SystemLog and a
 * command response's status message. Each file test works under its own GUID-named temporary path,
 * so these tests share no files except the log folder.
 */
using CommonUtil;
using NorneTia.Model.Command;
using Xunit;

namespace Tests;

public class CommonUtilTests
{
    [Fact]
    public async Task IniFileGivesDefaultsCreatesOnlyWhenAskedAndOverwrites()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "user.ini");
        var ini = new IniFile(path);
        Assert.Equal("fallback", ini.GetValue("System", "Key", "fallback"));
        Assert.Equal(-1, ini.GetValue("System", "Number", -1));

        ini.SetValue("System", "Key", "value");
        // Without the create flag, SetValue on a file that does not exist writes nothing, so the
        // file stays absent.
        Assert.False(File.Exists(path));

        ini.SetValue("System", "Key", "value", true);
        ini.SetValue("System", "Number", 5, true);
        ini.SetValue("Other", "Key", "other", true);
        ini.SetValue("System", "Key", "changed");
        // A fresh IniFile that reads with lower-case section and key names finds the value, so
        // lookups ignore case and the earlier write reached disk.
        Assert.Equal("changed", new IniFile(path).GetValue("system", "key", ""));
        Assert.Equal(5, ini.GetValue("System", "Number", -1));
        Assert.Equal("other", ini.GetValue("Other", "Key", ""));
        // Overwriting replaces the line instead of adding one: exactly one Key=changed line
        // exists, even though the Other section has its own Key.
        Assert.Equal(1, File.ReadAllLines(path).Count(l => l.StartsWith("Key=changed")));

        ini.SetValue("System", "Number", "not a number");
        // A stored value that does not parse as an int gives the caller's default, 7, rather than
        // throwing.
        Assert.Equal(7, ini.GetValue("System", "Number", 7));
    }

    [Fact]
    public async Task ParseUtilRoundTripsWebApiDatesAndPadsVersions()
    {
        var date = ParseUtil.StrToDateTime("2026-03-04T05:06:07Z");
        Assert.Equal(DateTimeKind.Utc, date.Kind);
        Assert.Equal("2026-03-04T05:06:07Z", ParseUtil.DateTimeToStr(date));
        Assert.Equal(DateTime.MinValue, ParseUtil.StrToDateTime(""));
        Assert.Equal(DateTime.MinValue, ParseUtil.StrToDateTime("not a date"));

        // Versions are padded to three parts, so "1.2" becomes 1.2.0 and "4" becomes 4.0.0, while
        // ToString(3) drops the fourth part of 1.2.3.4.
        Assert.Equal("1.2.0", ParseUtil.StrToVersion("1.2").ToString(3));
        Assert.Equal("4.0.0", ParseUtil.StrToVersion("4").ToString(3));
        Assert.Equal("1.2.3", ParseUtil.StrToVersion("1.2.3.4").ToString(3));
        Assert.Equal("0.0.0", ParseUtil.StrToVersion(null).ToString(3));
        Assert.Equal("0.0.0", ParseUtil.StrToVersion("x.y").ToString(3));
        Assert.Equal(0, ParseUtil.StrToInt("12a"));
    }

    [Fact]
    public async Task XmlRoundTripsUnderTheGivenRootAndSkipsBadText()
    {
        var session = new NorneTia.Model.Entity.Session { SessionId = "abc", Licenses = [new() { LicenseToken = "t1" }] };
        var xml = ParseUtil.ObjectToXml(session, "session");
        // Searching for the next '<' from index 1 skips the XML declaration, so the root element
        // checked is the one named by the second argument.
        Assert.StartsWith("<session", xml[xml.IndexOf('<', 1)..]);
        var back = ParseUtil.XmlToObject<NorneTia.Model.Entity.Session>(xml);
        Assert.Equal("abc", back!.SessionId);
        Assert.Equal("t1", back.Licenses.Single().LicenseToken);
        Assert.Null(ParseUtil.XmlToObject<NorneTia.Model.Entity.Session>("<session><broken"));
    }

    [Fact]
    public async Task CsvThatCannotBeReadIsKeptAsideAndAFailedWriteThrows()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "log.csv");
        File.WriteAllText(path, "a,a\n1,2\n");
        // The repeated column name a makes the file unreadable; Read gives null and keeps the
        // file's exact text beside it under the same name with .bak added.
        Assert.Null(DataTableUtil.Read(path, true));
        Assert.Equal("a,a\n1,2\n", File.ReadAllText(path + ".bak"));

        var table = new System.Data.DataTable();
        table.Columns.Add("a");
        Assert.ThrowsAny<Exception>(() => DataTableUtil.Write(table, Path.Combine(folder, "missing", "log.csv"), true));
    }

    [Fact]
    public async Task ALogLineLongerThanTheWriterBufferIsWrittenWhole()
    {
        // The GUID tail makes the line unique, so a match can only come from this write and not
        // from an earlier run.
        var line = new string('x', 20_000) + Guid.NewGuid().ToString("N");
        NorneTia.SystemLog.WriteInfo(line);
        Assert.Contains(Directory.GetFiles(NorneTia.PribedexDirectory.Log), file =>
        {
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Contains(line);
        });
    }

    [Fact]
    public async Task TimeoutKeepsItsStatus()
    {
        var response = new CommandResponseBase();
        response.CommandStatusAssembler(CommandStatus.Timeout);
        Assert.Equal((CommandStatus.Timeout, "Timed out"), (response.Status, response.Message));
    }
}
