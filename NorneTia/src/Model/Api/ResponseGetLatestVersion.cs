/*
 * Response to the latest-version request: the status code plus a body describing the newest
 * release.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponseGetLatestVersion : ApiResponse
{
    [JsonProperty("body")]
    public ResponseGetRuntimeApplicationsLatestVersionBody Body { get; set; }
}
