/*
 * Latest-release details for one application. The ID and name are required, while the version and
 * both paths may be absent.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponseGetRuntimeApplicationsLatestVersionBody
{
	[JsonProperty("applicationId")]
	public required string ApplicationId { get; set; }

	[JsonProperty("applicationName")]
	public required string ApplicationName { get; set; }

	/// <summary>
	/// Version, download path and setup path are all nullable, so callers must handle any of them
	/// being missing.
	/// </summary>
	[JsonProperty("version")]
	public string? Version { get; set; }

	[JsonProperty("downloadPath")]
	public string? DownloadPath { get; set; }

	[JsonProperty("setupFilePath")]
	public string? SetupFilePath { get; set; }
}
