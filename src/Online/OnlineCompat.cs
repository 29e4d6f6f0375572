using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BoplModKit.Online
{
    internal static class OnlineCompat
    {
        const string Marker = " | mods ";

        static string tag;
        /// <summary>
        /// Computed once on first use and cached; config or map edits made afterwards leave the tag
        /// unchanged until restart.
        /// </summary>
        public static string Tag => tag ?? (tag = Plugin.Name + " " + Plugin.Version + " #" + Fingerprint());

        public static string Fingerprint()
        {
            // Hash every config setting, plus every custom map's content. CPU
            // settings are excluded. Keys are sorted so that the hash is stable
            // regardless of the enumeration order of the config dictionary.
            StringBuilder text = new StringBuilder();
            // The mod version is hashed too, so a version change alters the tag.
            text.Append(Plugin.Version).Append(';');
            foreach (var kv in Plugin.Instance.Config
                .OrderBy(k => k.Key.Section)
                .ThenBy(k => k.Key.Key))
            {
                // DumpLevelLayouts writes to disk only and cannot change gameplay.
                if (kv.Key.Section == "Maps" && kv.Key.Key == "DumpLevelLayouts") continue;
                if (kv.Key.Section == "CPU") continue;
                text.Append(kv.Key.Section).Append('.').Append(kv.Key.Key).Append('=')
                    .Append(kv.Value.GetSerializedValue()).Append(';');
            }

            // Custom maps change gameplay, so the version tag covers each map
            // file's exact content.
            string mapsDir = Path.Combine(Plugin.PluginDir, "maps");
            if (Plugin.CustomMapsEnabled.Value && Directory.Exists(mapsDir))
            {
                // Sorted by file name because the directory listing order is not fixed.
                foreach (string path in Directory.GetFiles(mapsDir, "*.json").OrderBy(p => Path.GetFileName(p)))
                {
                    // Carriage returns are dropped so a map saved with either line ending hashes
                    // the same.
                    string json = File.ReadAllText(path).Replace("\r", "");
                    text.Append(Path.GetFileName(path)).Append('=').Append(json).Append(';');
                }
            }

            // 32-bit FNV-1a with wrapping multiplication.
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text.ToString()))
            {
                hash = unchecked((hash ^ b) * 16777619);
            }

            // Eight zero-padded hex digits cut to the first six, which are the top 24 bits.
            return hash.ToString("x8").Substring(0, 6);
        }

        // Returns baseVersion with this mod's tag appended (replacing any previous
        // tag), or null when baseVersion is null.
        internal static string WithTag(string baseVersion)
        {
            if (baseVersion == null) return null;
            // Everything from the first marker on is replaced, so "1.0" and "1.0 | mods Bobl Mods
            // 0.2.0 #xxxxxx" both end with the same single tag.
            int index = baseVersion.IndexOf(Marker);
            string prefix = index >= 0 ? baseVersion.Substring(0, index) : baseVersion;
            return prefix + Marker + Tag;
        }
    }

    // printText.Awake() sets up the version text shown in the menus. The patch
    // runs after it and replaces Constants.version and the label with a
    // mod-tagged version.
    [HarmonyPatch(typeof(printText), "Awake")]
    internal static class PrintText_Awake_Patch
    {
        static void Postfix(printText __instance)
        {
            string result = OnlineCompat.WithTag(Constants.version);
            if (result == null) return;
            // Storing the tagged text back means later runs of this patch strip and re-add the
            // same tag.
            Constants.version = result;
            TextMeshProUGUI label = __instance.GetComponent<TextMeshProUGUI>();
            if (label != null)
            {
                label.text = result;
                label.enableWordWrapping = false;
            }
            Plugin.Log.LogInfo("Online version: \"" + result + "\" (only players with this exact text can play together).");
        }
    }
}
