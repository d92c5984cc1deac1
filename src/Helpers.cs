/*
 * Builds paths to resources beside the add-in assembly and to per-user data under AppData.
 */
namespace CyreTo;

using System;
using System.IO;
using System.Reflection;

class Helpers
{
    public static string ResourcePath(string resource)
    {
        // Location is the assembly file itself, so ".." steps up to its folder.
        return Path.Combine(Assembly.GetExecutingAssembly().Location, "..", resource);
    }

    public static string AppDataResourcePath(string resource)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valdalor", "Revit", resource);
    }

    public static readonly string StandardTexturesPath = ResourcePath("Surfaces");
    public static readonly string UserTexturesPath = AppDataResourcePath("User Textures");
}
