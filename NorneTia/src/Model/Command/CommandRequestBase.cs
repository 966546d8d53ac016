/*
 * Base for every command request sent as JSON: subclasses override Command with their own value,
 * and ClientPath defaults to empty.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Command;

public class CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public virtual CommandType Command { get; set; } = CommandType.ScanRuntime;

    /// <summary>AppInfo.Path.BsClient</summary>
    [JsonProperty("clientPath")]
    public virtual string ClientPath { get; set; } = string.Empty;
}
