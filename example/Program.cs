// The start: does BepInEx's part (a plug-in folder with the built mod, its config folder and
// logger, then the plug-in created) and the game's part (its content built, the ability list
// and the ability grid woken, the version label woken, a few frames run, then a local match
// started from the character select screen and its first level loaded). Prints the plug-in's log.
using System;
using System.IO;
using BoplModKit.Stubs;

namespace BoplModKit.Example
{
    internal static class Program
    {
        private static void Main()
        {
            string bepInEx = Path.Combine(AppContext.BaseDirectory, "BepInEx");
            string pluginDir = Path.Combine(bepInEx, "plugins", "BoplModKit");
            Directory.CreateDirectory(pluginDir);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "BoplModKit.dll"), Path.Combine(pluginDir, "BoplModKit.dll"), true);
            PluginLoader.LoadAll(pluginDir, Path.Combine(bepInEx, "config"));

            NamedSpriteList abilities = GameContent.BuildAbilityList();
            GameContent.WakeSteamManager(abilities);
            GameContent.AddAbilityGrid(4);
            GameContent.WakeVersionLabel();
            for (int i = 0; i < 3; i++) Engine.Frame();

            // One player on the character select screen starts a local match; the CPU opponents
            // that the config's [CPU] Count asks for join it.
            GameContent.AddPlayer(1, 0, Vec2.zero, abilities, "Dash");
            CharacterSelectHandler select = GameContent.OpenCharacterSelect();
            Engine.Frame();
            CharacterSelectHandler.startButtonAvailable = true;
            GameContent.StartLocalMatch(select);
            Console.WriteLine("Players in the match: " + PlayerHandler.Get().PlayerList().Count);

            GameSessionHandler level = GameContent.LoadLevel(2);
            for (int i = 0; i < 3; i++) Engine.Frame();
            Console.WriteLine("Level 2: " + level.Level.GetComponentsInChildren<StickyRoundedRectangle>().Length + " platforms");
        }
    }
}
