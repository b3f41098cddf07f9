/*
 * Binds the single Blankets on/off setting, defaulting to on, to the plugin's config file.
 */
using System.IO;
using BepInEx.Configuration;

namespace DoubleBed;

internal static class Settings
{
    public static ConfigEntry<bool> Blankets;

    public static void Bind(ConfigFile config)
    {
        // Reloading first reads values already saved in the file before the entry is bound.
        if (File.Exists(config.ConfigFilePath))
            config.Reload();
        Blankets = config.Bind("Blankets", "Enabled", true,
            "The fur draped over a side's edge rolls up at the sleeper's feet and unrolls over them, " +
            "shaped to what they wear. Only looks: off, the dragon bed looks as in the game.");
    }
}
