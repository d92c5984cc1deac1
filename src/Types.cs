/*
 * Data shapes exchanged with the web page: surfaces with a colour, fixed lighting values and an
 * optional texture, plus texture collections keyed by file name. Members without explicit names
 * follow the caller's options, which are camel-case in the form. JsonRequired makes
 * deserialization throw when a marked member is absent, and it has no effect on writing.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CyreTo;

public class Surface
{
    [JsonRequired]
    public string Name { get; set; }
    [JsonRequired]
    public Color Color { get; set; }
    [JsonRequired]
    public string Path { get; set; }
    [JsonRequired]
    public Product Product { get; set; }
    /// <summary>
    /// Omitted from the JSON when null, which happens for materials without a listed bump-map
    /// texture.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Texture? Texture { get; set; }
}

public class Color
{
    [JsonRequired]
    public int Red { get; set; }
    [JsonRequired]
    public int Green { get; set; }
    [JsonRequired]
    public int Blue { get; set; }
};

public class Product
{
    [JsonRequired]
    public double Ambient { get; set; }
    [JsonRequired]
    public double Diffuse { get; set; }
    [JsonRequired]
    public double Shine { get; set; }
    [JsonRequired]
    public double Specular { get; set; }
}

public class Texture
{
    [JsonRequired]
    public string FileName { get; set; }
    [JsonRequired]
    public TextureMetadata Metadata { get; set; }
    [JsonRequired]
    public bool IsCustom { get; set; }
}

public class TextureEntry
{
    [JsonPropertyName("metadata")]
    public TextureMetadata Metadata { get; set; } = new TextureMetadata();

    [JsonPropertyName("base64")]
    public string Base64 { get; set; } = "";
}

/// <summary>
/// Keyed by file name; each value holds metadata and the file's Base64 contents.
/// </summary>
public class TextureCollection : Dictionary<string, TextureEntry> { }

public class TextureCollections
{
    [JsonPropertyName("standard")]
    public TextureCollection Standard { get; set; } = new TextureCollection();

    [JsonPropertyName("custom")]
    public TextureCollection Custom { get; set; } = new TextureCollection();
}
