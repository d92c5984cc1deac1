/*
 * Describes one entry of textures.json, with explicit property names that keep the file format
 * independent of any serializer naming policy. Reading fails when interior or exterior is missing.
 * shouldRepeat is left out when false, and the other fields default to empty values.
 */
namespace CyreTo;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public class TextureMetadata
{
    [JsonPropertyName("interior")]
    [JsonRequired]
    public bool Interior { get; set; }

    [JsonPropertyName("exterior")]
    [JsonRequired]
    public bool Exterior { get; set; }

    [JsonPropertyName("shouldRepeat")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShouldRepeat { get; set; }

    [JsonPropertyName("displayName")]
    public Dictionary<string, string> DisplayName { get; set; } = new();

    [JsonPropertyName("size")]
    public TextureSize Size { get; set; } = new TextureSize();

    [JsonPropertyName("imageType")]
    public string ImageType { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "";

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = "";

    public class TextureSize
    {
        [JsonPropertyName("w")]
        public int W { get; set; }

        [JsonPropertyName("h")]
        public int H { get; set; }
    }
}
