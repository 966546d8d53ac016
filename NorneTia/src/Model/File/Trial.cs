/*
 * JSON model of trial data: a count, a term unit string, the trial's license, and an update time
 * kept as text. TrialTermUnit lists unit names, but nothing here enforces them.
 */
using NorneTia.Model.Entity;
using Newtonsoft.Json;

namespace NorneTia.Model.File;

public class Trial
{
    [JsonProperty("trialNumber")] public int TrialNumber { get; set; } = 0;

    [JsonProperty("trialTermUnit")] public string TrialTermUnit { get; set; } = string.Empty;

    [JsonProperty("license")] public PribedexLicense License { get; set; } = new PribedexLicense();

    [JsonProperty("updatedAt")] public string UpdatedAt { get; set; } = string.Empty;
}
