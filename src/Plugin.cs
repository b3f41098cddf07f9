/*
 * BepInEx entry point. Awake checks the Bed code first; when it matches, settings are bound, every
 * Harmony patch is applied and the runtime is installed. Otherwise only the version handshake is
 * patched, announced with "(off)", so peers still compare versions. OnDestroy undoes both.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace DoubleBed;

[BepInPlugin(Guid, "Double Dragon Bed", Version)]
public class DoubleBedPlugin : BaseUnityPlugin
{
    public const string Guid = "welmedex.doublebed";
    public const string Version = "1.0.3";

    public static ManualLogSource Log;

    static Harmony s_harmony;

    void Awake()
    {
        Install(Config, Logger, Path.GetDirectoryName(Info.Location));
    }

    // The engine calls this when the loader destroys the plugin's object.
    void OnDestroy()
    {
        Uninstall();
    }

    public static void Install(ConfigFile config, ManualLogSource logger, string pluginDirectory)
    {
        Log = logger;
        s_harmony = new Harmony(Guid);
        // The transpiler rewrites every matching site without counting, so patching waits on this
        // check.
        if (!Patches.GameMatches(out string gameWhy))
        {
            // With "(off)" appended, the string no longer equals that of a peer running the mod
            // active, so such peers are refused.
            VersionCheck.Announced = Version + " (off)";
            VersionCheck.PatchOnly(s_harmony);
            Log.LogError($"Double Dragon Bed {Version} not active: " +
                "the game's bed code is not what this version knows (" + gameWhy + ")");
            return;
        }
        VersionCheck.Announced = Version;
        Settings.Bind(config);
        s_harmony.PatchAll(typeof(DoubleBedPlugin).Assembly);
        Runtime.Install();
        Log.LogInfo($"Double Dragon Bed {Version} loaded");
    }

    public static void Uninstall()
    {
        Runtime.Uninstall();
        // The null-conditional makes Uninstall harmless when Install never ran.
        s_harmony?.UnpatchSelf();
        s_harmony = null;
    }
}

static class Runtime
{
    public static void Install()
    {
        BedSides.Install();
        Blankets.Install();
    }

    /// <summary>
    /// Removes the pieces in reverse of their install order.
    /// </summary>
    public static void Uninstall()
    {
        Blankets.Uninstall();
        BedSides.Uninstall();
    }
}
