using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>アクティベーション解除ファイル生成リクエストデータ クラス</summary>
public class CommandRequestExportDeactivationFile : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.ExportDeactivationFile;

    /// <summary>ライセンストークン</summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }
}
