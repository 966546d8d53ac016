/*
 * User record shared by the user lookup and the license token response. Every field is required.
 */
using System.Collections.Generic;
using NorneTia.Model.Entity;
using Newtonsoft.Json;

namespace NorneTia.Model.Api;

public class User
{
	/// <summary>
	/// The user ID is a string here, while the usage log body sends an int userId.
	/// </summary>
	[JsonProperty("userId")]
	public required string UserId { get; set; }

	/// <summary>
	/// Kept next to UserId as a second, separate identifier.
	/// </summary>
	[JsonProperty("firebaseUserId")]
	public required string FirebaseUserId { get; set; }

	[JsonProperty("userName")]
	public required string UserName { get; set; }

	[JsonProperty("email")]
	public required string Email { get; set; }

	[JsonProperty("licenseTeamId")]
	public required string LicenseTeamId { get; set; }

	[JsonProperty("licenseTeamName")]
	public required string LicenseTeamName { get; set; }

	[JsonProperty("buyerRole")]
	public required string BuyerRole { get; set; }

	/// <summary>
	/// Metadata comes from NorneTia.Model.Entity, not from this API namespace.
	/// </summary>
	[JsonProperty("metadata")]
	public required List<Metadata> Metadata { get; set; }
}
