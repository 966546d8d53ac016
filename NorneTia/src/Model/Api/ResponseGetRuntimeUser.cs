/*
 * Response to the user lookup: the status code plus a body wrapping the user.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponseGetRuntimeUser : ApiResponse
{
	[JsonProperty("body")]
	public ResponseGetRuntimeUserBody Body { get; set; }
}
