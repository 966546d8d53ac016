/*
 * Response to the license token check: the status code plus a body telling whether the token is
 * available.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponseGetRuntimeLicenseToken : ApiResponse
{
	[JsonProperty("body")]
	public ResponseGetRuntimeLicenseTokenBody Body { get; set; }
}
