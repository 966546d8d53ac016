using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>アクセストークン取得リクエストデータ クラス</summary>
public class CommandRequestGetAccessToken : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetAccessToken;

    /// <summary>セッションID</summary>
    [JsonProperty("sessionId")]
    public required string SessionId { get; set; }
}
