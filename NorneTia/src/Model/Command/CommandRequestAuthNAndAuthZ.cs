using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>認証と認可リクエストデータ クラス</summary>
public class CommandRequestAuthNAndAuthZ : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.AuthNAndAuthZ;

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

    /// <summary>メールアドレス</summary>
    [JsonProperty("email")]
    public required string Email { get; set; }

    /// <summary>パスワード</summary>
    [JsonProperty("password")]
    public required string Password { get; set; }

    /// <summary>Pribedex キー</summary>
    [JsonProperty("developerKey")]
    public required string DeveloperKey { get; set; }

    /// <summary>ライセンス種別</summary>
    [JsonProperty("licenseType")]
    public required string LicenseType { get; set; }

    /// <summary>アプリケーションID</summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>自動ログアウト</summary>
    [JsonProperty("autoLogoutOnExit")]
    public required bool AutoLogoutOnExit { get; set; }

    /// <summary>プロセス名</summary>
    [JsonProperty("processName")]
    public required string ProcessName { get; set; }

    /// <summary>デバイスキー</summary>
    [JsonProperty("deviceKey")]
    public required string DeviceKey { get; set; }
}
