/*
 * JSON model bundling an application id, developer key, license type, account email and password,
 * device key, token end time and a metadata list. Every string starts empty and the list starts
 * empty, so members missing from the input are empty rather than null.
 */
using NorneTia.Model.Entity;
using Newtonsoft.Json;

namespace NorneTia.Model.File;

public class Seed
{
    [JsonProperty("applicationId")] public string ApplicationId { get; set; } = string.Empty;

    [JsonProperty("developerKey")] public string DeveloperKey { get; set; } = string.Empty;

    [JsonProperty("licenseType")] public string LicenseType { get; set; } = string.Empty;

    [JsonProperty("email")] public string Email { get; set; } = string.Empty;

    [JsonProperty("password")] public string Password { get; set; } = string.Empty;

    [JsonProperty("deviceKey")] public string DeviceKey { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text here, unlike the nullable DateTime under the same JSON name in PribedexLicense.
    /// </summary>
    [JsonProperty("tokenEndAt")] public string TokenEndAt { get; set; } = string.Empty;

    [JsonProperty("metadata")] public List<Metadata> Metadata { get; set; } = new List<Metadata>();
}
