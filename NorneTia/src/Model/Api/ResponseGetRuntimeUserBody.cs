/*
 * Wraps the user record under the JSON key "user".
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponseGetRuntimeUserBody
{
	[JsonProperty("user")]
	public required User User { get; set; }
}
