/*
 * Body sent with a usage log report, linking a license token to numeric user and application IDs
 * and a token validity window.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class RequestPostRuntimeMonitoringUsageLogBody
{
	[JsonProperty("licenseToken")]
	public required string LicenseToken { get; set; }

	[JsonProperty("userId")]
	public required int UserId { get; set; }

	[JsonProperty("applicationId")]
	public required int ApplicationId { get; set; }

	/// <summary>
	/// When this is null the key is left out of the JSON entirely instead of being written as null.
	/// </summary>
	[JsonProperty("tokenEndAt", NullValueHandling = NullValueHandling.Ignore)]
	public string? TokenEndAt { get; set; }

	/// <summary>
	/// Defaults to an empty string, so the key is always serialized.
	/// </summary>
	[JsonProperty("tokenStartAt")]
	public string TokenStartAt { get; set; } = string.Empty;
}
