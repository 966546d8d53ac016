/*
 * JSON model of an activation; the session type is serialized as sessionType and defaults to
 * SessionType.Auth, and the user and license start as empty objects.
 */
using Newtonsoft.Json;
using NorneTia.Model.Entity;

namespace NorneTia.Model.File;

public class Activation
{
    [JsonProperty("serverUrl")] public string ServerUrl { get; set; } = string.Empty;
    [JsonProperty("deviceKey")] public string DeviceKey { get; set; } = string.Empty;
    [JsonProperty("sessionType")] public string Type { get; set; } = SessionType.Auth;
    [JsonProperty("user")] public PribedexUser User { get; set; } = new PribedexUser();

    [JsonProperty("license")] public PribedexLicense License { get; set; } = new PribedexLicense();

}
