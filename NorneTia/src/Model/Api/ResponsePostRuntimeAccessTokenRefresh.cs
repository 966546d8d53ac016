using Newtonsoft.Json;

namespace NorneTia.Model.Api;

/// <summary>
/// Response to the access token refresh: the status code plus a body with the new tokens.
/// </summary>
public class ResponsePostRuntimeAccessTokenRefresh : ApiResponse
{
	[JsonProperty("body")]
	public ResponsePostRuntimeAccessTokenRefreshBody Body { get; set; }
}
