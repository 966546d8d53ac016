using Newtonsoft.Json;

namespace NorneTia.Model.Command;

/// <summary>共通入力検証リクエストデータ クラス</summary>
public class CommandRequestValidateInput : CommandRequestBase
{
    /// <summary>コマンド (NorneTia.Model.Command.CommandType)</summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.ValidateInput;

    /// <summary>Pribedex キー</summary>
    [JsonProperty("developerKey")]
    public string DeveloperKey { get; set; } = string.Empty;

    /// <summary>Pribedex Key が入力されているか</summary>
    [JsonProperty("hasDeveloperKey")]
    public bool HasDeveloperKey { get; set; }

    /// <summary>アプリケーションID</summary>
    [JsonProperty("applicationId")]
    public string ApplicationId { get; set; } = string.Empty;

    /// <summary>アプリケーションIDが入力されているか</summary>
    [JsonProperty("hasApplicationId")]
    public bool HasApplicationId { get; set; }

    /// <summary>メールアドレス</summary>
    [JsonProperty("email")]
    public string Email { get; set; } = string.Empty;

    /// <summary>メールアドレスが入力されているか</summary>
    [JsonProperty("hasEmail")]
    public bool HasEmail { get; set; }

    /// <summary>パスワード</summary>
    [JsonProperty("password")]
    public string Password { get; set; } = string.Empty;

    /// <summary>パスワードが入力されているか</summary>
    [JsonProperty("hasPassword")]
    public bool HasPassword { get; set; }

    /// <summary>プロセス名</summary>
    [JsonProperty("processName")]
    public string ProcessName { get; set; } = string.Empty;

    /// <summary>プロセス名が入力されているか</summary>
    [JsonProperty("hasProcessName")]
    public bool HasProcessName { get; set; }

    /// <summary>貸出期間</summary>
    [JsonProperty("borrowTermDate")]
    public string BorrowTermDate { get; set; } = string.Empty;

    /// <summary>貸出期間が入力されているか</summary>
    [JsonProperty("hasBorrowTermDate")]
    public bool HasBorrowTermDate { get; set; }

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public string ServerUrl { get; set; } = string.Empty;

    /// <summary>サーバーURLが入力されているか</summary>
    [JsonProperty("hasServerUrl")]
    public bool HasServerUrl { get; set; }
}
