/*
 * Request for ValidateTrialFile: an application ID, which must be set at creation, and the file
 * content, which stays an empty string if not set.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Command;

public class CommandRequestValidateTrialFile : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.ValidateTrialFile;

    /// <summary>アプリケーションID</summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>ファイル内容</summary>
    [JsonProperty("content")]
    public string Content { get; set; } = string.Empty;
}
