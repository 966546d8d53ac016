using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>認可解除リクエストデータ クラス</summary>
public class CommandRequestDeauthorization : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.Deauthorization;

    /// <summary>ライセンストークン</summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }
}
