using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>サーバー疎通確認リクエストデータ クラス</summary>
public class CommandRequestPing : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.Ping;

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }
}
