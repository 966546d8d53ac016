using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>認証リクエストデータ クラス</summary>
public class CommandRequestAuthentication : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.Authentication;

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

    /// <summary>メールアドレス</summary>
    [JsonProperty("email")]
    public required string Email { get; set; }

    /// <summary>パスワード</summary>
    [JsonProperty("password")]
    public required string Password { get; set; }

    /// <summary>デバイスキー</summary>
    [JsonProperty("deviceKey")]
    public required string DeviceKey { get; set; }
}
