/*
 * Tokens returned by the custom-token sign-in. ExpiresIn is mapped as an int.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponseSignInWithCustomTokenBody
{
	[JsonProperty("idToken")]
	public required string IdToken { get; set; }

	[JsonProperty("refreshToken")]
	public required string RefreshToken { get; set; }

	[JsonProperty("expiresIn")]
	public required int ExpiresIn { get; set; }
}
