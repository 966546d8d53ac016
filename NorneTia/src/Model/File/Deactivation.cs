/*
 * JSON model carrying only a license token, empty by default.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.File;

public class Deactivation
{
    [JsonProperty("licenseToken")] public string LicenseToken { get; set; } = string.Empty;
}
