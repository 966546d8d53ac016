/*
 * Response to a license borrow: the status code plus the borrow end time.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponsePostRuntimeLicenseTokenBorrow : ApiResponse
{
	[JsonProperty("body")]
	public ResponsePostRuntimeLicenseTokenBorrowBody Body { get; set; }
}
