using Newtonsoft.Json;
using System.Diagnostics;
using CommonUtil;
using NorneTia.Model.Entity;

namespace NorneTia.Model.Command;

/// <summary>
/// CommandResponseBase
/// </summary>
public class CommandResponseBase
{
    /// <summary>
    /// Status
    /// </summary>
    [JsonProperty("status")]
    public CommandStatus Status { get; set; } = CommandStatus.Failed;

    /// <summary>
    /// Message
    /// </summary>
    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// CommandResponseScanRuntime
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class CommandResponseScanRuntime : CommandResponseBase
{
    /// <summary>
    /// IsActiveConsole
    /// </summary>
    [JsonProperty("isActiveConsole")]
    public bool IsActiveConsole { get; set; } = false;

    /// <summary>
    /// IsActiveAgent
    /// </summary>
    [JsonProperty("isActiveAgent")]
    public bool IsActiveAgent { get; set; } = false;

    /// <summary>
    /// RuntimePath
    /// </summary>
    [JsonProperty("runtimePath")]
    public string RuntimePath { get; set; } = ModuleName.Service;

    /// <summary>
    /// AgentPath
    /// </summary>
    [JsonProperty("agentPath")]
    public string AgentPath { get; set; } = ModuleName.Agent;

    /// <summary>
    /// ConsolePath
    /// </summary>
    [JsonProperty("consolePath")]
    public string ConsolePath { get; set; } = ModuleName.Console;

    /// <summary>
    /// Version
    /// </summary>
    [JsonProperty("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// DeviceKey
    /// </summary>
    [JsonProperty("deviceKey")]
    public string DeviceKey { get; set; } = string.Empty;
}

/// <summary>
/// CommandResponseValidateInput
/// </summary>
public class CommandResponseValidateInput : CommandResponseBase
{
}

/// <summary>
/// CommandResponseGetRuntimeInformation
/// </summary>
public class CommandResponseGetRuntimeInformation : CommandResponseBase
{
    /// <summary>
    /// Version
    /// </summary>
    [JsonProperty("version")]
    public string Version { get; set; } = string.Empty;
}

/// <summary>
/// CommandResponseValidateRuntime
/// </summary>
public class CommandResponseValidateRuntime : CommandResponseBase
{
    /// <summary>
    /// IsValid
    /// </summary>
    [JsonProperty("isValid")]
    public bool IsValid { get; set; } = false;
}

/// <summary>
/// CommandResponsePing
/// </summary>
public class CommandResponsePing : CommandResponseBase
{
}

/// <summary>
/// CommandResponseAuthentication
/// </summary>
public class CommandResponseAuthentication : CommandResponseBase
{
    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseGetAuthNFormSetting
/// </summary>
public class CommandResponseGetAuthNFormSetting : CommandResponseBase
{
    /// <summary>
    /// Key
    /// </summary>
    [JsonProperty("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Process
    /// </summary>
    [JsonProperty("process")]
    public string Process { get; set; } = string.Empty;

    /// <summary>
    /// Args
    /// </summary>
    [JsonProperty("Args")]
    public string Args { get; set; } = string.Empty;
}

/// <summary>
/// CommandResponseDeauthentication
/// </summary>
public class CommandResponseDeauthentication : CommandResponseBase
{
}

/// <summary>
/// CommandResponseGetAccessToken
/// </summary>
public class CommandResponseGetAccessToken : CommandResponseBase
{
    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseAuthorization
/// </summary>
public class CommandResponseAuthorization : CommandResponseBase
{
    /// <summary>
    /// LicenseIndex
    /// </summary>
    [JsonProperty("licenseIndex")]
    public int LicenseIndex { get; set; } = 0;

    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseDeauthorization
/// </summary>
public class CommandResponseDeauthorization : CommandResponseBase
{
}

/// <summary>
/// CommandResponseDeauthorizationApplication
/// </summary>
public class CommandResponseDeauthorizationApplication : CommandResponseBase
{
}

/// <summary>
/// CommandResponseReauthorization
/// </summary>
public class CommandResponseReauthorization : CommandResponseBase
{
    /// <summary>
    /// LicenseIndex
    /// </summary>
    [JsonProperty("licenseIndex")]
    public int LicenseIndex { get; set; } = 0;

    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseAuthNAndAuthZ
/// </summary>
public class CommandResponseAuthNAndAuthZ : CommandResponseBase
{
    /// <summary>
    /// LicenseIndex
    /// </summary>
    [JsonProperty("licenseIndex")]
    public int LicenseIndex { get; set; } = 0;

    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseGetAuthNAndAuthZFormSetting
/// </summary>
public class CommandResponseGetAuthNAndAuthZFormSetting : CommandResponseBase
{
    /// <summary>
    /// Key
    /// </summary>
    [JsonProperty("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Process
    /// </summary>
    [JsonProperty("process")]
    public string Process { get; set; } = string.Empty;

    /// <summary>
    /// Args
    /// </summary>
    [JsonProperty("args")]
    public string Args { get; set; } = string.Empty;
}

/// <summary>
/// CommandResponseExportSeedFile
/// </summary>
public class CommandResponseExportSeedFile : CommandResponseBase
{
    /// <summary>
    /// Content
    /// </summary>
    [JsonProperty("content")]
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// CommandResponseImportActivationFile
/// </summary>
public class CommandResponseImportActivationFile : CommandResponseBase
{
    /// <summary>
    /// LicenseIndex
    /// </summary>
    [JsonProperty("licenseIndex")]
    public int LicenseIndex { get; set; } = 0;

    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseExportDeactivationFile
/// </summary>
public class CommandResponseExportDeactivationFile : CommandResponseBase
{
    /// <summary>
    /// Content
    /// </summary>
    [JsonProperty("content")]
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// CommandResponseValidateTrialFile
/// </summary>
public class CommandResponseValidateTrialFile : CommandResponseBase
{
    /// <summary>
    /// TrialNumber
    /// </summary>
    [JsonProperty("trialNumber")]
    public int TrialNumber { get; set; } = 0;

    /// <summary>
    /// LicenseName
    /// </summary>
    [JsonProperty("licenseName")]
    public string LicenseName { get; set; } = string.Empty;

    /// <summary>
    /// TermUnit
    /// </summary>
    [JsonProperty("termUnit")]
    public string TermUnit { get; set; } = string.Empty;

    /// <summary>
    /// LicenseStartAt
    /// </summary>
    [JsonProperty("licenseStartAt")]
    public DateTime LicenseStartAt { get; set; } = DateTimeUtil.UtcNow();

    /// <summary>
    /// LicenseEndAt
    /// </summary>
    [JsonProperty("licenseEndAt")]
    public DateTime LicenseEndAt { get; set; } = DateTimeUtil.UtcNow();
}

/// <summary>
/// CommandResponseImportTrialFile
/// </summary>
public class CommandResponseImportTrialFile : CommandResponseBase
{
    /// <summary>
    /// LicenseIndex
    /// </summary>
    [JsonProperty("licenseIndex")]
    public int LicenseIndex { get; set; } = 0;

    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseCheckLicenseToken
/// </summary>
public class CommandResponseCheckLicenseToken : CommandResponseBase
{
}

/// <summary>
/// CommandResponseCheckAuth
/// </summary>
public class CommandResponseCheckAuth : CommandResponseBase
{
}

/// <summary>
/// CommandResponseBorrowLicense
/// </summary>
public class CommandResponseBorrowLicense : CommandResponseBase
{
}

/// <summary>
/// CommandResponseReturnLicense
/// </summary>
public class CommandResponseReturnLicense : CommandResponseBase
{
}

/// <summary>
/// CommandResponseGetSessions
/// </summary>
public class CommandResponseGetSessions : CommandResponseBase
{
    /// <summary>
    /// Sessions
    /// </summary>
    [JsonProperty("sessions")]
    public List<Session> Sessions { get; set; } = new();
}

/// <summary>
/// CommandResponseGetSessionByTemporaryKey
/// </summary>
public class CommandResponseGetSessionByTemporaryKey : CommandResponseBase
{
    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseGetSessionByTemporaryKeyAndApplicationId
/// </summary>
public class CommandResponseGetSessionByTemporaryKeyAndApplicationId : CommandResponseBase
{
    /// <summary>
    /// LicenseIndex
    /// </summary>
    [JsonProperty("licenseIndex")]
    public int LicenseIndex { get; set; }

    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseGetSessionByDeveloperKeyAndApplicationId
/// </summary>
public class CommandResponseGetSessionByDeveloperKeyAndApplicationId : CommandResponseBase
{
    /// <summary>
    /// LicenseIndex
    /// </summary>
    [JsonProperty("licenseIndex")]
    public int LicenseIndex { get; set; }

    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseGetSessionBySessionId
/// </summary>
public class CommandResponseGetSessionBySessionId : CommandResponseBase
{
    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseGetSessionBySessionIdAndApplicationSetId
/// </summary>
public class CommandResponseGetSessionBySessionIdAndApplicationSetId : CommandResponseBase
{
    /// <summary>
    /// LicenseIndex
    /// </summary>
    [JsonProperty("licenseIndex")]
    public int LicenseIndex { get; set; }

    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseGetSessionByServerUrl
/// </summary>
public class CommandResponseGetSessionByServerUrl : CommandResponseBase
{
    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseCreateSession
/// </summary>
public class CommandResponseCreateSession : CommandResponseBase
{
    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseRefreshSession
/// </summary>
public class CommandResponseRefreshSession : CommandResponseBase
{
    /// <summary>
    /// Session
    /// </summary>
    [JsonProperty("session")]
    public Session Session { get; set; } = new();
}

/// <summary>
/// CommandResponseDeleteSession
/// </summary>
public class CommandResponseDeleteSession : CommandResponseBase
{
}

/// <summary>
/// CommandResponseDeleteSessionLicense
/// </summary>
public class CommandResponseDeleteSessionLicense : CommandResponseBase
{
}

/// <summary>
/// CommandResponseGetLatestVersion
/// </summary>
public class CommandResponseGetLatestVersion : CommandResponseBase
{
    /// <summary>
    /// LatestVersion
    /// </summary>
    [JsonProperty("latestVersion")]
    public string LatestVersion { get; set; } = string.Empty;
}

/// <summary>
/// CommandResponseGetUpdaterSetting
/// </summary>
public class CommandResponseGetUpdaterSetting : CommandResponseBase
{
    /// <summary>
    /// IsNeedUpdater
    /// </summary>
    [JsonProperty("isNeedUpdate")]
    public bool IsNeedUpdater { get; set; } = true;

    /// <summary>
    /// Key
    /// </summary>
    [JsonProperty("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Process
    /// </summary>
    [JsonProperty("process")]
    public string Process { get; set; } = string.Empty;

    /// <summary>
    /// Args
    /// </summary>
    [JsonProperty("args")]
    public string Args { get; set; } = string.Empty;
}
