/*
 * Base class for API responses that holds the HTTP status read from the JSON "statusCode" field.
 */
using System.Net;
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ApiResponse
{
	/// <summary>
	/// Defaults to 503 ServiceUnavailable when the JSON has no statusCode.
	/// </summary>
	[JsonProperty("statusCode")]
	public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.ServiceUnavailable;
}
