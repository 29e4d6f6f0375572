/*
 * Checks that loading the plugin keeps config values already saved in the file, writes defaults
 * for new keys, patches the game's level picker, logs a load line, and creates one StatusVisuals
 * and one CpuMenuOverlay.
 */
using System.IO;
using BoplModKit.Stubs;
using Xunit;

namespace BoplModKit.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_BindsConfigKeepingSavedValues_PatchesTheGame_AndLogs()
        {
            LoadedGame.Ensure();

            // 0.25 comes from the config file saved before loading, which shows the bound entry
            // kept the saved value.
            Assert.Equal(0.25f, Plugin.CpuAggression.Value);
            string cfg = File.ReadAllText(LoadedGame.ConfigPath);
            Assert.Contains("Aggression = 0.25", cfg);
            Assert.Contains("[Rocket Hop]", cfg);
            Assert.Contains("LaunchSpeed = 75", cfg);
            Assert.Contains("ForceLevel = -1", cfg);

            // A patched game method shows the mod's effect: the forced level wins the picker.
            Plugin.ForceLevel.Value = 3;
            try { Assert.Equal(3, GameSession.NextLevel()); }
            finally { Plugin.ForceLevel.Value = -1; }

            Assert.Contains(PluginLoader.Log, l => l.EndsWith("Bobl Mods 0.2.0 loaded from " + LoadedGame.PluginDir));
            // Loading once creates exactly one status visuals object and one CPU menu overlay.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<BoplModKit.Status.StatusVisuals>());
            Assert.Single(UnityEngine.Object.FindObjectsOfType<BoplModKit.Cpu.CpuMenuOverlay>());
        }
    }
}
