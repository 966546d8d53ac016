/*
 * Account data held in a Session's User property and mapped to camel-case JSON names. Every string
 * starts empty and Metadata starts as an empty list, so a newly built user has no null members.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace NorneTia.Model.Entity;

public class PribedexUser
{
    [JsonProperty("userId")]
    public string UserId { get; set; } = string.Empty;

    [JsonProperty("firebaseUserId")]
    public string FirebaseUserId { get; set; } = string.Empty;

    [JsonProperty("userName")]
    public string UserName { get; set; } = string.Empty;

    [JsonProperty("email")]
    public string Email { get; set; } = string.Empty;

    [JsonProperty("licenseTeamId")]
    public string LicenseTeamId { get; set; } = string.Empty;

    [JsonProperty("licenseTeamName")]
    public string LicenseTeamName { get; set; } = string.Empty;

    [JsonProperty("buyerRole")]
    public string BuyerRole { get; set; } = string.Empty;

    /// <summary>
    /// Same key/value type that seed-file export requests send.
    /// </summary>
    [JsonProperty("metadata")]
    public List<Metadata> Metadata { get; set; } = new List<Metadata>();
}
