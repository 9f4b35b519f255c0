/*
 * Optional metadata block whose JSON keys are the camelCase names in the attributes, with Entries
 * holding free-form string pairs.
 */
using System.Text.Json.Serialization;

namespace Cerberus.Core.Models;

public class LicenseMetadata
{
    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; set; }

    [JsonPropertyName("entries")]
    public Dictionary<string, string> Entries { get; set; } = new();
}
