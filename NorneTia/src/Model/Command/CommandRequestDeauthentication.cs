using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>認証解除リクエストデータ クラス</summary>
public class CommandRequestDeauthentication : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.Deauthentication;

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }
}
