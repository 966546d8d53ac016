/*
 * String key/value pair held in metadata lists; both parts start empty.
 */
using Newtonsoft.Json;

namespace NorneTia.Model.Entity;

public class Metadata
{
    [JsonProperty("key")]
    public string Key { get; set; } = string.Empty;

    [JsonProperty("value")]
    public string Value { get; set; } = string.Empty;
}
