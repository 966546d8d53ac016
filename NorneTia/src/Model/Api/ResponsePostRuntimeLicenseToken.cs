/*
 * Response to the license token request: the status code plus a body with the token and its
 * context.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponsePostRuntimeLicenseToken : ApiResponse
{
	[JsonProperty("body")]
	public ResponsePostRuntimeLicenseTokenBody Body { get; set; }
}
