/*
 * Result of a license token request: the token, a timeout in seconds, and the user, license and
 * list of applications it covers.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponsePostRuntimeLicenseTokenBody
{
	[JsonProperty("licenseToken")]
	public required string LicenseToken { get; set; }

	[JsonProperty("timeoutSeconds")]
	public required int TimeoutSeconds { get; set; }

	/// <summary>
	/// Nullable and not required, so the cache duration can be missing from the JSON.
	/// </summary>
	[JsonProperty("licenseTokenCacheDuration")]
	public int? LicenseTokenCacheDuration { get; set; }

	[JsonProperty("user")]
	public required User User { get; set; }

	[JsonProperty("license")]
	public required License License { get; set; }

	[JsonProperty("applications")]
	public required List<Application> Applications { get; set; }
}
