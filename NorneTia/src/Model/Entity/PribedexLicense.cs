/*
 * Describes one license as JSON, using the names given by the JsonProperty attributes. When
 * Newtonsoft fills an object, properties missing from the input keep these initializers: false for
 * flags, empty strings, None for token type and status, an empty application list, and the UTC
 * time of construction for the non-nullable dates.
 */
using System.Collections.Generic;
using CommonUtil;
using Newtonsoft.Json;

namespace NorneTia.Model.Entity;

public class PribedexLicense
{
    [JsonProperty("isTrial")] public bool IsTrial { get; set; } = false;
    [JsonProperty("isAuthorized")] public bool IsAuthorized { get; set; } = false;
    [JsonProperty("isLicenseReturnCompleted")] public bool IsLicenseReturnCompleted { get; set; } = false;
    /// <summary>
    /// Nullable and left out of serialized JSON when null, so an absent end time stays distinct
    /// from a real one, unlike the other dates.
    /// </summary>
    [JsonProperty("tokenEndAt", NullValueHandling = NullValueHandling.Ignore)] public DateTime? TokenEndAt { get; set; }
    [JsonProperty("isAutoAttach")] public bool IsAutoAttach { get; set; } = false;
    [JsonProperty("licenseToken")] public string LicenseToken { get; set; } = string.Empty;
    [JsonProperty("licenseId")] public string LicenseId { get; set; } = string.Empty;
    [JsonProperty("applicationSetId")] public string ApplicationSetId { get; set; } = string.Empty;
    [JsonProperty("licenseName")] public string LicenseName { get; set; } = string.Empty;
    [JsonProperty("licenseTokenType")] public string LicenseTokenType { get; set; } = TokenType.None;
    [JsonProperty("licenseStartAt")] public DateTime LicenseStartAt { get; set; } = DateTimeUtil.UtcNow();
    [JsonProperty("licenseEndAt")] public DateTime LicenseEndAt { get; set; } = DateTimeUtil.UtcNow();
    [JsonProperty("borrowEndAt")] public DateTime BorrowEndAt { get; set; } = DateTimeUtil.UtcNow();
    [JsonProperty("applications")] public List<PribedexApplication> Applications { get; set; } = new List<PribedexApplication>();
    /// <summary>
    /// Holds one of the LicenseTokenStatusValue strings; nothing here checks the value.
    /// </summary>
    [JsonProperty("licenseTokenStatus")] public string LicenseTokenStatus { get; set; } = LicenseTokenStatusValue.None;
    [JsonProperty("tokenStartAt")] public DateTime TokenStartAt { get; set; } = DateTimeUtil.UtcNow();
    [JsonProperty("perpetualLicenseId")] public string PerpetualLicenseId { get; set; } = string.Empty;
}
