/*
 * Hands the text of an activation file to the ImportActivationFile command, together with the
 * temporary key, application ID, process name, device key and auto-logout flag the import applies
 * to.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>アクティベーションファイル取込リクエストデータ クラス</summary>
public class CommandRequestImportActivationFile : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.ImportActivationFile;

    /// <summary>
    /// Every member here except DeveloperKey is required, so creating this request with an object
    /// initializer that leaves out TemporaryKey, Content or another required value does not
    /// compile; DeveloperKey alone may stay unset.
    /// </summary>
    [JsonProperty("temporaryKey")]
    public required string TemporaryKey { get; set; }

    /// <summary>ファイル内容</summary>
    [JsonProperty("content")]
    public required string Content { get; set; }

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

    /// <summary>Pribedex キー</summary>
    [JsonProperty("developerKey")]
    public string DeveloperKey { get; set; }
}
