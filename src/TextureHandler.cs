/*
 * Manages two texture libraries: a standard folder beside the assembly and a user folder under
 * AppData. Each holds image files plus a textures.json file that maps file names to metadata.
 * GetAllTextures reads both into file-name maps carrying metadata and Base64 contents for the
 * page. AddTexture decodes incoming Base64 files into the user folder and merges their metadata
 * into its textures.json. ReadMetadata is also used to look up the bitmap of a single material.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace CyreTo;

public static class TextureHandler
{
    private static readonly string texturesMetadataFileName = "textures.json";
    private static readonly JsonSerializerOptions userMetadataSerializerOptions = new()
    {
        WriteIndented = true
    };

    public static TextureCollections GetAllTextures()
    {
        return new TextureCollections
        {
            Standard = GetTextureCollection(fromStandardLib: true),
            Custom = GetTextureCollection(fromStandardLib: false)
        };
    }

    private static TextureCollection GetTextureCollection(bool fromStandardLib)
    {
        var directory = fromStandardLib ? Helpers.StandardTexturesPath : Helpers.UserTexturesPath;
        var textureCollection = new TextureCollection();

        // A missing folder gives an empty collection, so a user who never added textures gets an
        // empty custom map.
        if (!Directory.Exists(directory))
        {
            return textureCollection;
        }

        var metadata = ReadMetadata(directory);

        foreach (var texturePath in Directory.GetFiles(directory))
        {
            var textureName = Path.GetFileName(texturePath);
            // Neither the metadata file itself nor dot-files are treated as textures.
            if (textureName == texturesMetadataFileName || textureName.StartsWith(".")) continue;

            var textureData = new TextureEntry
            {
                // A file that textures.json does not list gets empty metadata.
                Metadata = metadata.TryGetValue(textureName, out var textureMetadata) ? textureMetadata : new TextureMetadata(),
                Base64 = Convert.ToBase64String(File.ReadAllBytes(texturePath))
            };

            textureCollection[textureName] = textureData;
        }

        return textureCollection;
    }

    public static void AddTexture(TextureCollection textures)
    {
        // Ensure directory exists
        Directory.CreateDirectory(Helpers.UserTexturesPath);

        // Existing entries are loaded first so the rewrite below keeps them; a name sent again
        // overwrites both its file and its entry.
        var userTexturesMetadata = ReadMetadata(Helpers.UserTexturesPath);
        // Full path without a trailing separator, so the prefix check can append exactly one.
        var baseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Helpers.UserTexturesPath));

        foreach (var (textureName, textureData) in textures)
        {
            // Names that would resolve outside the user folder are skipped.
            if (!TryResolveInDirectory(baseDirectory, textureName, out var targetPath)) continue;

            // Decode base64-encoded file data
            // An entry that is not Base64 is skipped, so the metadata of the others is still written.
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(textureData.Base64);
            }
            catch (FormatException)
            {
                continue;
            }
            // If a write throws, the loop stops and textures.json is left unchanged, although
            // files already written remain.
            File.WriteAllBytes(targetPath, bytes);

            // update textures.json conf file
            userTexturesMetadata[textureName] = textureData.Metadata;
        }

        WriteMetadata(Helpers.UserTexturesPath, userTexturesMetadata);
    }

    private static bool TryResolveInDirectory(string baseDirectory, string fileName, out string fullPath)
    {
        fullPath = "";
        if (string.IsNullOrEmpty(fileName)) return false;
        var candidate = Path.GetFullPath(Path.Combine(baseDirectory, fileName));
        if (!candidate.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        fullPath = candidate;
        return true;
    }

    public static Dictionary<string, TextureMetadata> ReadMetadata(string directory)
    {
        var textureConfigPath = Path.Combine(directory, texturesMetadataFileName);
        // A missing file or a literal null gives an empty map; malformed JSON, or an entry without
        // interior or exterior, throws JsonException.
        return File.Exists(textureConfigPath) ?
            JsonSerializer.Deserialize<Dictionary<string, TextureMetadata>>(File.ReadAllText(textureConfigPath)) ?? new Dictionary<string, TextureMetadata>()
            : new Dictionary<string, TextureMetadata>();
    }

    private static void WriteMetadata(string directory, Dictionary<string, TextureMetadata> metadata)
    {
        var configPath = Path.Combine(directory, texturesMetadataFileName);
        var json = JsonSerializer.Serialize(metadata, userMetadataSerializerOptions);
        // Replaces the whole file.
        File.WriteAllText(configPath, json);
    }
}
