using Melvania.Properties;
using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>認証と認可ダイアログ表示するのに必要な設定を取得するリクエストデータ クラス</summary>
public class CommandRequestGetAuthNAndAuthZFormSetting : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetAuthNAndAuthZFormSetting;

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

    /// <summary>認証URL</summary>
    [JsonProperty("authenticationUrl")]
    public required string AuthenticationUrl { get; set; }

    /// <summary>Firebase APIキー</summary>
    [JsonProperty("firebaseApiKey")]
    public required string FirebaseApiKey { get; set; }

    /// <summary>著作権表示</summary>
    [JsonProperty("copyright")]
    public string Copyright { get; set; } = string.Empty;

    /// <summary>タイトル</summary>
    [JsonProperty("title")]
    public required string Title { get; set; }

    /// <summary>Pribedex キー</summary>
    [JsonProperty("developerKey")]
    public required string DeveloperKey { get; set; }

    /// <summary>アプリケーションID</summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>自動ログアウト</summary>
    [JsonProperty("autoLogoutOnExit")]
    public required bool AutoLogoutOnExit { get; set; }

    /// <summary>プロセス名</summary>
    [JsonProperty("processName")]
    public required string ProcessName { get; set; }

    /// <summary>トライアルファイル使用時ファイル開く処理判定用ファイルパス</summary>
    [JsonProperty("trialFilePath")]
    public required string TrialFilePath { get; set; }

    /// <summary>デバイスキー</summary>
    [JsonProperty("deviceKey")]
    public required string DeviceKey { get; set; }

    /// <summary>旧スタイル</summary>
    [JsonProperty("oldStyle")]
    public bool OldStyle { get; set; }
}
