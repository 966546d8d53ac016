using Newtonsoft.Json;
using NorneTia.Model.Api;
using NorneTia.Model.Entity;

namespace NorneTia.Model.Command;

/// <summary>
/// CommandRequestCheckLicenseToken
/// </summary>
public class CommandRequestCheckLicenseToken : CommandRequestBase
{
    /// <summary>
    /// LicenseToken
    /// </summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.CheckLicenseToken;
}

/// <summary>
/// CommandRequestCheckAuth
/// </summary>
public class CommandRequestCheckAuth : CommandRequestBase
{
    /// <summary>
    /// AuthType
    /// </summary>
    [JsonProperty("authType")]
    public required string AuthType { get; set; }

    /// <summary>
    /// TemporaryKey
    /// </summary>
    [JsonProperty("temporaryKey")]
    public required string TemporaryKey { get; set; }

    /// <summary>
    /// DeveloperKey
    /// </summary>
    [JsonProperty("developerKey")]
    public required string DeveloperKey { get; set; }

    /// <summary>
    /// ApplicationId
    /// </summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>
    /// ServerUrl
    /// </summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

    /// <summary>
    /// DeviceKey
    /// </summary>
    [JsonProperty("deviceKey")]
    public required string DeviceKey { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.CheckAuth;
}

/// <summary>
/// CommandRequestBorrowLicense
/// </summary>
public class CommandRequestBorrowLicense : CommandRequestBase
{
    /// <summary>
    /// LicenseToken
    /// </summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }

    /// <summary>
    /// BorrowEndAt
    /// </summary>
    [JsonProperty("borrowEndAt")]
    public required DateTime BorrowEndAt { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.BorrowLicense;
}

/// <summary>
/// CommandRequestReturnLicense
/// </summary>
public class CommandRequestReturnLicense : CommandRequestBase
{
    /// <summary>
    /// LicenseToken
    /// </summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.ReturnLicense;
}

/// <summary>
/// CommandRequestGetSessions
/// </summary>
public class CommandRequestGetSessions : CommandRequestBase
{
    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetSessions;
}

/// <summary>
/// CommandRequestGetSessionByTemporaryKey
/// </summary>
public class CommandRequestGetSessionByTemporaryKey : CommandRequestBase
{
    /// <summary>
    /// TemporaryKey
    /// </summary>
    [JsonProperty("temporaryKey")]
    public required string TemporaryKey { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetSessionByTemporaryKey;
}

/// <summary>
/// CommandRequestGetSessionByTemporaryKeyAndApplicationId
/// </summary>
public class CommandRequestGetSessionByTemporaryKeyAndApplicationId : CommandRequestBase
{
    /// <summary>
    /// TemporaryKey
    /// </summary>
    [JsonProperty("temporaryKey")]
    public required string TemporaryKey { get; set; }

    /// <summary>
    /// ApplicationId
    /// </summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetSessionByTemporaryKeyAndApplicationId;
}

/// <summary>
/// CommandRequestGetSessionByDeveloperKeyAndApplicationId
/// </summary>
public class CommandRequestGetSessionByDeveloperKeyAndApplicationId : CommandRequestBase
{
    /// <summary>
    /// DeveloperKey
    /// </summary>
    [JsonProperty("developerKey")]
    public required string DeveloperKey { get; set; }

    /// <summary>
    /// ApplicationId
    /// </summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetSessionByDeveloperKeyAndApplicationId;
}

/// <summary>
/// CommandRequestGetSessionBySessionId
/// </summary>
public class CommandRequestGetSessionBySessionId : CommandRequestBase
{
    /// <summary>
    /// SessionId
    /// </summary>
    [JsonProperty("sessionId")]
    public required string SessionId { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetSessionBySessionId;
}

/// <summary>
/// CommandRequestGetSessionBySessionIdAndApplicationSetId
/// </summary>
public class CommandRequestGetSessionBySessionIdAndApplicationSetId : CommandRequestBase
{
    /// <summary>
    /// SessionId
    /// </summary>
    [JsonProperty("sessionId")]
    public required string SessionId { get; set; }

    /// <summary>
    /// ApplicationSetId
    /// </summary>
    [JsonProperty("applicationSetId")]
    public required string ApplicationSetId { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetSessionBySessionIdAndApplicationSetId;
}

/// <summary>
/// CommandRequestGetSessionByServerUrl
/// </summary>
public class CommandRequestGetSessionByServerUrl : CommandRequestBase
{
    /// <summary>
    /// ServerUrl
    /// </summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetSessionByServerUrl;
}

/// <summary>
/// CommandRequestCreateSession
/// </summary>
public class CommandRequestCreateSession : CommandRequestBase
{
    /// <summary>
    /// AccessToken
    /// </summary>
    [JsonProperty("accessToken")]
    public required string AccessToken { get; set; }

    /// <summary>
    /// ExpiresIn
    /// </summary>
    [JsonProperty("expiresIn")]
    public required int ExpiresIn { get; set; }

    /// <summary>
    /// ExpiredAt
    /// </summary>
    [JsonProperty("expiredAt")]
    public required DateTime ExpiredAt { get; set; }

    /// <summary>
    /// RefreshToken
    /// </summary>
    [JsonProperty("refreshToken")]
    public required string RefreshToken { get; set; }

    /// <summary>
    /// ServerUrl
    /// </summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

    /// <summary>
    /// DeviceKey
    /// </summary>
    [JsonProperty("deviceKey")]
    public required string DeviceKey { get; set; }

    /// <summary>
    /// TemporaryKey
    /// </summary>
    [JsonProperty("temporaryKey")]
    public string TemporaryKey { get; set; } = string.Empty;

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.CreateSession;
}

/// <summary>
/// CommandRequestDeleteSession
/// </summary>
public class CommandRequestDeleteSession : CommandRequestBase
{
    /// <summary>
    /// SessionId
    /// </summary>
    [JsonProperty("sessionId")]
    public required string SessionId { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.DeleteSession;
}

/// <summary>
/// CommandRequestRefreshSession
/// </summary>
public class CommandRequestRefreshSession : CommandRequestBase
{
    /// <summary>
    /// SessionId
    /// </summary>
    [JsonProperty("sessionId")]
    public required string SessionId { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.RefreshSession;
}

/// <summary>
/// CommandRequestDeleteSessionLicense
/// </summary>
public class CommandRequestDeleteSessionLicense : CommandRequestBase
{
    /// <summary>
    /// SessionId
    /// </summary>
    [JsonProperty("sessionId")]
    public required string SessionId { get; set; }

    /// <summary>
    /// LicenseToken
    /// </summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.DeleteSessionLicense;
}

/// <summary>
/// CommandRequestGetLatestVersion
/// </summary>
public class CommandRequestGetLatestVersion : CommandRequestBase
{
    /// <summary>
    /// ServerUrl
    /// </summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

    /// <summary>
    /// ApplicationId
    /// </summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetLatestVersion;
}

/// <summary>
/// CommandRequestGetUpdaterSetting
/// </summary>
public class CommandRequestGetUpdaterSetting : CommandRequestBase
{
    /// <summary>
    /// ServerUrl
    /// </summary>
    [JsonProperty("serverUrl")]
    public required string ServerUrl { get; set; }

    /// <summary>
    /// ApplicationId
    /// </summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>
    /// Version
    /// </summary>
    [JsonProperty("version")]
    public required string Version { get; set; }

    /// <summary>
    /// IsConfirm
    /// </summary>
    [JsonProperty("isConfirm")]
    public required bool IsConfirm { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override CommandType Command { get; set; } = CommandType.GetUpdaterSetting;
}
