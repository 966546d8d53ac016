/*
 * Shape of the error JSON from the Firebase REST API. There is one top-level error with a numeric
 * code and a message, plus a list of detail entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class FirebaseErrorResponse
{
	[JsonProperty("error")]
	public FirebaseError Error { get; set; }

	public class FirebaseError
	{
		[JsonProperty("code")]
		public int Code { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }

		/// <summary>
		/// Each entry gives its own message, domain and reason. The list is null when the JSON has
		/// no "errors" key.
		/// </summary>
		[JsonProperty("errors")]
		public List<FirebaseErrorDetail> Errors { get; set; }
	}

	public class FirebaseErrorDetail
	{
		[JsonProperty("message")]
		public string Message { get; set; }

		[JsonProperty("domain")]
		public string Domain { get; set; }

		[JsonProperty("reason")]
		public string Reason { get; set; }
	}
}
