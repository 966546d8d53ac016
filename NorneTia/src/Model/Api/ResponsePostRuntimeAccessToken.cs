/*
 * Response to the access token request: the status code plus a body with the tokens.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponsePostRuntimeAccessToken : ApiResponse
{
	[JsonProperty("body")]
	public ResponsePostRuntimeAccessTokenBody Body { get; set; }
}
