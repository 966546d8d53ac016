/*
 * An application entry in the license token response body. Newtonsoft maps the camelCase JSON keys
 * onto the three required string fields.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class Application
{
	[JsonProperty("applicationId")]
	public required string ApplicationId { get; set; }

	[JsonProperty("applicationName")]
	public required string ApplicationName { get; set; }

	[JsonProperty("grade")]
	public required string Grade { get; set; }
}
