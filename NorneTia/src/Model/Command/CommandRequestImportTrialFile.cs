using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>トライアルファイル取込リクエストデータ クラス</summary>
public class CommandRequestImportTrialFile : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.ImportTrialFile;

    /// <summary>ファイル内容</summary>
    [JsonProperty("content")]
    public string Content { get; set; } = string.Empty;

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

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

    /// <summary>一時キー</summary>
    [JsonProperty("temporaryKey")]
    public required string TemporaryKey { get; set; }
}
