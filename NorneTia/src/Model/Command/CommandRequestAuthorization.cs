using Newtonsoft.Json;
using System;

namespace NorneTia.Model.Command;

/// <summary>認可リクエストデータ クラス</summary>
public class CommandRequestAuthorization : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.Authorization;

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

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

    /// <summary>セッションID</summary>
    [JsonProperty("sessionId")]
    public required string SessionId { get; set; }

    /// <summary>デバイスキー</summary>
    [JsonProperty("deviceKey")]
    public required string DeviceKey { get; set; }
}
