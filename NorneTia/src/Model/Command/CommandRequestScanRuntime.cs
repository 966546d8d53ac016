/*
 * Request for ScanRuntime, also the default command of CommandRequestBase; it carries the Windows
 * user and required version, both of which must be set at creation.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Command;

public class CommandRequestScanRuntime : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.ScanRuntime;

    /// <summary>Windows ユーザー</summary>
    [JsonProperty("winUser")]
    public required string WinUser { get; set; }

    /// <summary>Requiredバージョン</summary>
    [JsonProperty("requiredVersion")]
    public required string RequiredVersion { get; set; }
}
