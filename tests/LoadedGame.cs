using System;
using System.IO;
using BoplModKit.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoplModKit.Tests
{
    /// <summary>
    /// The plug-in loaded once for the whole run, as BepInEx loads it: Harmony patches are
    /// process-wide, so every test shares this one load and its plug-in folder.
    /// </summary>
    internal static class LoadedGame
    {
        /// <summary>Saved in the config file before loading; the default is 0.6.</summary>
        public const string SavedAggression = "0.25";

        public static readonly string Root = Path.Combine(Path.GetTempPath(), "boplmodkit-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string PluginDir = Path.Combine(Root, "plugins", "BoplModKit");
        public static readonly string ConfigPath = Path.Combine(Root, "config", Plugin.Guid + ".cfg");

        /// <summary>The game's ability list, with the mod's abilities added when SteamManager woke.</summary>
        public static NamedSpriteList Abilities;

        private static bool loaded;

        public static void Ensure()
        {
            if (loaded) return;
            loaded = true;
            Directory.CreateDirectory(PluginDir);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(PluginDir, "BoplModKit.dll"));
            File.WriteAllText(ConfigPath, "[CPU]\n\nAggression = " + SavedAggression + "\n");
            PluginLoader.LoadAll(PluginDir, Path.GetDirectoryName(ConfigPath));
            Abilities = GameContent.BuildAbilityList();
            GameContent.WakeSteamManager(Abilities);
        }
    }
}
