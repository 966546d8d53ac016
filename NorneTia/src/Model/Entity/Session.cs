/*
 * Holds one sign-in session as JSON: its ID, tokens and their expiry, the server and device it
 * belongs to, the user account and the license list. Identifiers and tokens start as empty strings
 * rather than null. Several defaults carry meaning: Type starts as SessionType.Auth,
 * TimeoutSeconds as -1 with IsValidTimeout false, and licenseTokenCacheDuration as 300 seconds.
 */
using CommonUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace NorneTia.Model.Entity;

/// <summary>
/// ExpiredAt starts at the construction time from DateTimeUtil.UtcNow, so until a token is stored,
/// the session reads as expiring when it was created; the C# property Type is written to JSON as
/// "sessionType".
/// </summary>
public class Session
{
    /// <summary>セッションID</summary>
    [JsonProperty("sessionId")]
    public string SessionId { get; set; } = string.Empty;

    /// <summary>有効期限</summary>
    [JsonProperty("expiresIn")]
    public int ExpiresIn { get; set; }

    /// <summary>一時キー</summary>
    [JsonProperty("temporaryKey")]
    public string TemporaryKey { get; set; } = string.Empty;

    /// <summary>ファイルパス</summary>
    [JsonProperty("filePath")]
    public string FilePath { get; set; } = string.Empty;

    /// <summary>アクセストークン</summary>
    [JsonProperty("accessToken")]
    public string AccessToken { get; set; } = string.Empty;

    /// <summary>リフレッシュトークン</summary>
    [JsonProperty("refreshToken")]
    public string RefreshToken { get; set; } = string.Empty;

    /// <summary>アクセストークン失効日時 (UTC)</summary>
    [JsonProperty("expiredAt")]
    public DateTime ExpiredAt { get; set; } = DateTimeUtil.UtcNow();

    /// <summary>サーバーURL</summary>
    [JsonProperty("serverUrl")]
    public string ServerUrl { get; set; } = string.Empty;

    /// <summary>デバイスキー</summary>
    [JsonProperty("deviceKey")]
    public string DeviceKey { get; set; } = string.Empty;

    /// <summary>セッション種別</summary>
    [JsonProperty("sessionType")]
    public string Type { get; set; } = SessionType.Auth;

    /// <summary>アカウント情報</summary>
    [JsonProperty("user")]
    public PribedexUser User { get; set; } = new PribedexUser();

    /// <summary>アボート時間</summary>
    [JsonProperty("timeoutSeconds")]
    public int TimeoutSeconds { get; set; } = -1;

    /// <summary>ライセンス情報</summary>
    [JsonProperty("licenses")]
    public List<PribedexLicense> Licenses { get; set; } = new List<PribedexLicense>();

    /// <summary>ライセンス情報更新間隔 (秒)</summary>
    [JsonProperty("licenseTokenCacheDuration")]
    public int licenseTokenCacheDuration { get; set; } = 300;

    /// <summary>有効アボート時間フラグ</summary>
    [JsonProperty("isValidTimeout")]
    public bool IsValidTimeout { get; set; }
}
