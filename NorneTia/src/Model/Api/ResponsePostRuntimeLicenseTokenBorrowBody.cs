/*
 * Holds the end of a borrow as the string the server sends.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class ResponsePostRuntimeLicenseTokenBorrowBody
{
	[JsonProperty("borrowEndAt")]
	public required string BorrowEndAt { get; set; }
}
