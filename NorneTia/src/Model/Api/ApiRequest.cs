using Newtonsoft.Json;

namespace NorneTia.Model.Api;

/// <summary>
/// ApiRequest
/// </summary>
public class ApiRequest
{
    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public virtual ApiCommandType Command { get; set; }

    /// <summary>
    /// ServerUrl
    /// </summary>
    [JsonProperty("severUrl")]
    public required string ServerUrl { get; set; }
}

/// <summary>
/// CommandRequest
/// </summary>
public class CommandRequest
{
    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public virtual ApiCommandType Command { get; set; }
}

/// <summary>
/// RequestIsAgentPipeAvailable
/// </summary>
public class RequestIsAgentPipeAvailable : CommandRequest
{
    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.IsAgentPipeAvailable;
}

/// <summary>
/// RequestIsInternetAvailable
/// </summary>
public class RequestIsInternetAvailable : CommandRequest
{
    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.IsInternetAvailable;
}

/// <summary>
/// RequestPing
/// </summary>
public class RequestPing : ApiRequest
{
    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.Ping;
}

/// <summary>
/// RequestPostRuntimeAccessToken
/// </summary>
public class RequestPostRuntimeAccessToken : ApiRequest
{
    /// <summary>
    /// User
    /// </summary>
    [JsonProperty("user")]
    public required string User { get; set; }

    /// <summary>
    /// Password
    /// </summary>
    [JsonProperty("password")]
    public required string Password { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.PostRuntimeAccessToken;
}

/// <summary>
/// RequestPostRuntimeAccessTokenRefresh
/// </summary>
public class RequestPostRuntimeAccessTokenRefresh : ApiRequest
{
    /// <summary>
    /// UserId
    /// </summary>
    [JsonProperty("userId")]
    public required int UserId { get; set; }

    /// <summary>
    /// RefreshToken
    /// </summary>
    [JsonProperty("refreshToken")]
    public required string RefreshToken { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.PostRuntimeAccessTokenRefresh;
}

/// <summary>
/// RequestGetRuntimeUser
/// </summary>
public class RequestGetRuntimeUser : ApiRequest
{
    /// <summary>
    /// AccessToken
    /// </summary>
    [JsonProperty("accessToken")]
    public required string AccessToken { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.GetRuntimeUser;
}

/// <summary>
/// RequestPostRuntimeLicenseToken
/// </summary>
public class RequestPostRuntimeLicenseToken : ApiRequest
{
    /// <summary>
    /// AccessToken
    /// </summary>
    [JsonProperty("accessToken")]
    public required string AccessToken { get; set; }

    /// <summary>
    /// Body
    /// </summary>
    [JsonProperty("body")]
    public required RequestPostRuntimeLicenseTokenBody Body { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.PostRuntimeLicenseToken;
}

/// <summary>
/// RequestPostRuntimeLicenseTokenBody
/// </summary>
public class RequestPostRuntimeLicenseTokenBody
{
    /// <summary>
    /// DeveloperKey
    /// </summary>
    [JsonProperty("developerKey")]
    public required string DeveloperKey { get; set; }

    /// <summary>
    /// LicenseType
    /// </summary>
    [JsonProperty("licenseType")]
    public required string LicenseType { get; set; }

    /// <summary>
    /// ApplicationId
    /// </summary>
    [JsonProperty("applicationId")]
    public required int ApplicationId { get; set; }

    /// <summary>
    /// DeviceKey
    /// </summary>
    [JsonProperty("deviceKey")]
    public required string DeviceKey { get; set; }

    /// <summary>
    /// IsFailureLogging
    /// </summary>
    [JsonProperty("isFailureLoging", NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsFailureLogging { get; set; }
}

/// <summary>
/// RequestDeleteRuntimeLicenseToken
/// </summary>
public class RequestDeleteRuntimeLicenseToken : ApiRequest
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
    public override ApiCommandType Command { get; set; } = ApiCommandType.DeleteRuntimeLicenseToken;
}

/// <summary>
/// RequestPostRuntimeLicenseTokenBorrow
/// </summary>
public class RequestPostRuntimeLicenseTokenBorrow : ApiRequest
{
    /// <summary>
    /// LicenseToken
    /// </summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }

    /// <summary>
    /// Body
    /// </summary>
    [JsonProperty("body")]
    public required RequestPostRuntimeLicenseTokenBorrowBody Body { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.PostRuntimeLicenseTokenBorrow;
}

/// <summary>
/// RequestPostRuntimeLicenseTokenBorrowBody
/// </summary>
public class RequestPostRuntimeLicenseTokenBorrowBody
{
    /// <summary>
    /// BorrowEndAt
    /// </summary>
    [JsonProperty("borrowEndAt")]
    public required string BorrowEndAt { get; set; }
}

/// <summary>
/// RequestDeleteRuntimeLicenseTokenBorrow
/// </summary>
public class RequestDeleteRuntimeLicenseTokenBorrow : ApiRequest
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
    public override ApiCommandType Command { get; set; } = ApiCommandType.DeleteRuntimeLicenseTokenBorrow;
}

/// <summary>
/// RequestGetRuntimeLicenseToken
/// </summary>
public class RequestGetRuntimeLicenseToken : ApiRequest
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
    public override ApiCommandType Command { get; set; } = ApiCommandType.GetRuntimeLicenseToken;
}

/// <summary>
/// RequestGetLatestVersion
/// </summary>
public class RequestGetLatestVersion : ApiRequest
{
    /// <summary>
    /// ApplicationId
    /// </summary>
    [JsonProperty("applicationId")]
    public required string ApplicationId { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.GetLatestVersion;
}

/// <summary>
/// RequestPostRuntimeMonitoringUsageLog
/// </summary>
public class RequestPostRuntimeMonitoringUsageLog : ApiRequest
{
    /// <summary>
    /// AccessToken
    /// </summary>
    [JsonProperty("accessToken")]
    public required string AccessToken { get; set; }

    /// <summary>
    /// LicenseToken
    /// </summary>
    [JsonProperty("licenseToken")]
    public required string LicenseToken { get; set; }

    /// <summary>
    /// Body
    /// </summary>
    [JsonProperty("body")]
    public required RequestPostRuntimeMonitoringUsageLogBody Body { get; set; }

    /// <summary>
    /// Command
    /// </summary>
    [JsonProperty("command")]
    public override ApiCommandType Command { get; set; } = ApiCommandType.PostRuntimeMonitoringUsageLog;
}
