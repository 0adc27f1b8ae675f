/*
 * Builds the mod's data folder path inside the directory holding the mod assembly, or inside the
 * loader's mods directory when that is unknown.
 */
using System.IO;
using MelonLoader;
using MelonLoader.Utils;

namespace Schizophrenia;

internal static class ModAssetPaths
{
    private const string DataFolderName = "Schizophrenia";

    public static string Root
    {
        get
        {
            string modLocation = typeof(SchizophreniaMod).Assembly.Location;
            string? modDirectory = Path.GetDirectoryName(modLocation);
            // An empty assembly Location yields no directory here.
            if (string.IsNullOrEmpty(modDirectory))
            {
                modDirectory = MelonEnvironment.ModsDirectory;
            }

            return Path.Combine(modDirectory, DataFolderName);
        }
    }
}
