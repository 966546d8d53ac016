/*
 * License returned inside the license token response body. Each JSON field is required except
 * perpetualLicenseId, which may be missing or null.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class License
{
	[JsonProperty("licenseId")]
	public required string LicenseId { get; set; }

	[JsonProperty("applicationSetId")]
	public required string ApplicationSetId { get; set; }

	[JsonProperty("licenseName")]
	public required string LicenseName { get; set; }

	/// <summary>
	/// Start and end stay as the raw strings from the server. Nothing here parses them into dates.
	/// </summary>
	[JsonProperty("licenseStartAt")]
	public required string LicenseStartAt { get; set; }

	[JsonProperty("licenseEndAt")]
	public required string LicenseEndAt { get; set; }

	[JsonProperty("licenseType")]
	public required string LicenseType { get; set; }

	[JsonProperty("isTrial")]
	public required bool IsTrial { get; set; }

	[JsonProperty("autoAttach")]
	public required bool AutoAttach { get; set; }

	/// <summary>
	/// Nullable and not required, so it can be omitted from the JSON.
	/// </summary>
	[JsonProperty("perpetualLicenseId")]
	public string? PerpetualLicenseId { get; set; }
}
