/*
 * Result of the license token check. It tells whether the token is available and gives its type
 * and end time, which stays a string.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponseGetRuntimeLicenseTokenBody
{
	[JsonProperty("isAvailable")]
	public required bool IsAvailable { get; set; }

	[JsonProperty("licenseTokenType")]
	public required string LicenseTokenType { get; set; }

	[JsonProperty("tokenEndAt")]
	public required string TokenEndAt { get; set; }
}
