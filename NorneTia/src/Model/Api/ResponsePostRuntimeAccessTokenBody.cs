/*
 * Token pair from the access token request, using snake_case JSON keys. ExpiresIn is an int, while
 * RefreshExpiresIn is mapped as a string.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponsePostRuntimeAccessTokenBody
{
	[JsonProperty("access_token")]
	public required string AccessToken { get; set; }

	[JsonProperty("refresh_token")]
	public required string RefreshToken { get; set; }

	[JsonProperty("expires_in")]
	public required int ExpiresIn { get; set; }

	[JsonProperty("refresh_expires_in")]
	public required string RefreshExpiresIn { get; set; }

	[JsonProperty("token_type")]
	public required string TokenType { get; set; }
}
