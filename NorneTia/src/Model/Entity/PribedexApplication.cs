using CommonUtil;
using Newtonsoft.Json;
using System;

namespace NorneTia.Model.Entity;

/// <summary>Pribedex アプリケーション情報</summary>
public class PribedexApplication
{
    /// <summary>アプリケーションID</summary>
    [JsonProperty("applicationId")]
    public string ApplicationId { get; set; } = string.Empty;

    /// <summary>アプリケーション名</summary>
    [JsonProperty("applicationName")]
    public string ApplicationName { get; set; } = string.Empty;

    /// <summary>ライセンス種別</summary>
    [JsonProperty("grade")]
    public string Grade { get; set; } = string.Empty;

    /// <summary>使用中フラグ</summary>
    [JsonProperty("isUsing")]
    public bool IsUsing { get; set; }

    /// <summary>自動ログアウト</summary>
    [JsonProperty("autoLogoutOnExit")]
    public bool AutoLogoutOnExit { get; set; }

    /// <summary>開発者キー</summary>
    [JsonProperty("developerKey")]
    public string DeveloperKey { get; set; } = string.Empty;

    /// <summary>プロセス名</summary>
    [JsonProperty("processName")]
    public string ProcessName { get; set; } = string.Empty;

    /// <summary>利用開始日時</summary>
    [JsonProperty("usageStartAt")]
    public DateTime UsageStartAt { get; set; } = DateTimeUtil.UtcNow();

    /// <summary>利用終了日時</summary>
    [JsonProperty("usageEndAt", NullValueHandling = NullValueHandling.Ignore)]
    public DateTime? UsageEndAt { get; set; }
}
