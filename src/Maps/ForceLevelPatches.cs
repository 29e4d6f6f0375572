using HarmonyLib;

namespace BoplModKit.Maps
{
    // When a level is forced in the config, both level pickers return it and
    // the session's current level is set to it.
    [HarmonyPatch]
    internal static class ForceLevelPatches
    {
        /// <summary>
        /// Runs as a postfix, so it overwrites whatever level the picker returned.
        /// </summary>
        static void Force(ref int __result)
        {
            int level = Plugin.ForceLevel.Value;
            // Any negative ForceLevel turns forcing off.
            if (level < 0) return;
            // currentLevel is set as a byte, so only the low 8 bits of the level are stored there.
            Traverse.Create(typeof(GameSession)).Field("currentLevel").SetValue((byte)level);
            __result = level;
        }

        [HarmonyPatch(typeof(GameSession), "RandomBagLevel")]
        [HarmonyPostfix]
        static void RandomBagLevel(ref int __result) { Force(ref __result); }

        [HarmonyPatch(typeof(GameSession), "NextLevel")]
        [HarmonyPostfix]
        static void NextLevel(ref int __result) { Force(ref __result); }
    }
}
