/*
 * One returned-license record, which ReturnedLicenseHistoryFile writes as XML; CreatedAt defaults
 * to the UTC time of construction.
 */
using CommonUtil;
using Newtonsoft.Json;

namespace NorneTia.Model.File;

public class ReturnedLicenseHistory
{
    [JsonProperty("fileId")] public string FileId { get; set; } = string.Empty;
    [JsonProperty("licenseToken")] public string LicenseToken { get; set; } = string.Empty;
    [JsonProperty("licenseName")] public string LicenseName { get; set; } = string.Empty;
    [JsonProperty("createdAt")] public DateTime CreatedAt { get; set; } = DateTimeUtil.UtcNow();
}
