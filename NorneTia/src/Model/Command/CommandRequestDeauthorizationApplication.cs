using Newtonsoft.Json;
using System;

namespace NorneTia.Model.Command;

/// <summary>アプリケーション認可解除リクエストデータ クラス</summary>
public class CommandRequestDeauthorizationApplication : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.DeauthorizationApplication;

    /// <summary>ライセンストークン</summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }

    /// <summary>アプリケーションID</summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }
}
