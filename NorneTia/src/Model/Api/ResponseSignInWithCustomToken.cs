/*
 * Sign-in response that does not derive from ApiResponse. It declares its own statusCode, also
 * defaulting to ServiceUnavailable.
 */
using System.Net;
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponseSignInWithCustomToken
{
	[JsonProperty("body")]
	public ResponseSignInWithCustomTokenBody Body { get; set; }

	[JsonProperty("statusCode")]
	public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.ServiceUnavailable;
}
