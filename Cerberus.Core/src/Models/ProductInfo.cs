/*
 * One product's grant: numeric limits and boolean features keyed by name, plus an optional version
 * cap and hardware ID, read from camelCase JSON keys.
 */
using System.Text.Json.Serialization;

namespace Cerberus.Core.Models;

public class ProductInfo
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("limits")]
    public Dictionary<string, int> Limits { get; set; } = new();

    [JsonPropertyName("features")]
    public Dictionary<string, bool> Features { get; set; } = new();

    /// <summary>
    /// Left null when the JSON omits the key.
    /// </summary>
    [JsonPropertyName("maxVersion")]
    public string? MaxVersion { get; set; }

    [JsonPropertyName("hardwareId")]
    public string? HardwareId { get; set; }
}
