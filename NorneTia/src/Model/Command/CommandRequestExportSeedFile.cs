using NorneTia.Model.Entity;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace NorneTia.Model.Command;

/// <summary>シードファイル発行リクエストデータ クラス</summary>
public class CommandRequestExportSeedFile : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.ExportSeedFile;

    /// <summary>アプリケーションID</summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>Pribedex キー</summary>
    [JsonProperty("developerKey")]
    public required string DeveloperKey { get; set; }

    /// <summary>ライセンス種別</summary>
    [JsonProperty("licenseType")]
    public required string LicenseType { get; set; }

    /// <summary>メールアドレス</summary>
    [JsonProperty("email")]
    public required string Email { get; set; }

    /// <summary>パスワード</summary>
    [JsonProperty("password")]
    public required string Password { get; set; }

    /// <summary>デバイスキー</summary>
    [JsonProperty("deviceKey")]
    public required string DeviceKey { get; set; }

    /// <summary>トークン有効期限</summary>
    [JsonProperty("tokenEndAt")]
    public required DateTime TokenEndAt { get; set; }

    /// <summary>メタデータ</summary>
    [JsonProperty("metadata")]
    public List<Metadata> Metadata { get; set; } = new List<Metadata>();
}
