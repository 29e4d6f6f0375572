/*
 * Adds custom abilities to the game's ability icon list. For each definition, it clones an
 * existing ability's prefab, lets a per-ability routine reconfigure the clone, loads an icon, and
 * appends a new NamedSprite entry. EnsureRegistered is called from two Harmony hooks and does its
 * work only once, on the first call that finds SteamManager and its icon list ready. All clones
 * live under one inactive root object that survives scene loads. AddedCount records how many
 * entries were appended; the ability grid's Awake postfix uses it to work out how many rows the
 * unmodded list filled.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using System.Linq;
namespace BoplModKit.Abilities
{
    internal static class AbilityRegistry
    {
        // Add new abilities here: a name, which base ability to copy it from, which icon file to use,
        // and a routine that configures the copy's Ability component.
        private static readonly System.Collections.Generic.List<CustomAbility> Abilities = new System.Collections.Generic.List<CustomAbility>
        {
            new CustomAbility
            {
                // Name is used to skip definitions already in the list, and it also names both the
                // clone and the new list entry. BaseAbility is matched case-insensitively against
                // the game's sprite names.
                Name = "Rocket Hop",
                BaseAbility = "Dash",
                IconFile = "rocket_hop.png",
                IsOffensive = false,
                Icon = new IconStyle(new Color(1f, 0.85f, 0.35f), new Color(1f, 0.55f, 0.15f), Glyph.Chevron),
                Enabled = () => Plugin.RocketHopEnabled.Value,
                Build = RocketHop.BuildFromDash
            },
            new CustomAbility
            {
                Name = "Bubble",
                BaseAbility = "Invisibility",
                IconFile = "bubble.png",
                IsOffensive = false,
                Icon = new IconStyle(new Color(0.75f, 0.95f, 1f), new Color(0.2f, 0.6f, 0.95f), Glyph.Ring),
                Enabled = () => Plugin.ShieldEnabled.Value,
                Build = (p, b) => InstantEffect.BuildFromInvisibility<ShortShield>(p, Plugin.ShieldCooldown.Value)
            },
            new CustomAbility
            {
                Name = "Freeze Ray",
                BaseAbility = "Shrink ray",
                IconFile = "freeze_ray.png",
                IsOffensive = true,
                Icon = new IconStyle(new Color(0.85f, 0.97f, 1f), new Color(0.35f, 0.75f, 1f), Glyph.Snowflake),
                Enabled = () => Plugin.FreezeEnabled.Value,
                Build = FreezeRayMarker.BuildFromShrinkRay
            },
            new CustomAbility
            {
                Name = "Super Speed",
                BaseAbility = "Invisibility",
                IconFile = "super_speed.png",
                IsOffensive = false,
                Icon = new IconStyle(new Color(1f, 0.97f, 0.6f), new Color(0.95f, 0.75f, 0.1f), Glyph.DoubleChevron),
                Enabled = () => Plugin.SpeedEnabled.Value,
                Build = (p, b) => InstantEffect.BuildFromInvisibility<SuperSpeed>(p, Plugin.SpeedCooldown.Value)
            },
            new CustomAbility
            {
                Name = "Baseball Bat",
                BaseAbility = "Invisibility",
                IconFile = "baseball_bat.png",
                IsOffensive = true,
                Icon = new IconStyle(new Color(0.98f, 0.8f, 0.5f), new Color(0.78f, 0.5f, 0.22f), Glyph.Bat),
                Enabled = () => Plugin.BatEnabled.Value,
                Build = (p, b) => InstantEffect.BuildFromInvisibility<BaseballBat>(p, Plugin.BatCooldown.Value)
            },
            new CustomAbility
            {
                Name = "Glue Gun",
                BaseAbility = "Shrink ray",
                IconFile = "glue_gun.png",
                IsOffensive = true,
                Icon = new IconStyle(new Color(0.75f, 1f, 0.45f), new Color(0.35f, 0.75f, 0.15f), Glyph.Goo),
                Enabled = () => Plugin.GlueEnabled.Value,
                Build = GlueGunMarker.BuildFromShrinkRay
            },
            new CustomAbility
            {
                Name = "Disarm Ray",
                BaseAbility = "Shrink ray",
                IconFile = "disarm_ray.png",
                IsOffensive = true,
                Icon = new IconStyle(new Color(1f, 0.75f, 0.7f), new Color(0.9f, 0.2f, 0.2f), Glyph.Ban),
                Enabled = () => Plugin.DisarmEnabled.Value,
                Build = DisarmRayMarker.Build
            },
            new CustomAbility
            {
                Name = "Splitter",
                BaseAbility = "Shrink ray",
                IconFile = "splitter.png",
                IsOffensive = true,
                Icon = new IconStyle(new Color(1f, 0.8f, 0.97f), new Color(0.85f, 0.35f, 0.85f), Glyph.Split),
                Enabled = () => Plugin.SplitterEnabled.Value,
                Build = SplitterMarker.Build
            },
        };

        private sealed class CustomAbility
        {
            public string Name;
            public string BaseAbility;   // existing ability whose prefab is cloned, so it comes out as a fully working (if default-configured) ability
            public string IconFile;
            /// <summary>
            /// Copied into the appended NamedSprite entry alongside the name, icon and clone.
            /// </summary>
            public bool IsOffensive;
            /// <summary>
            /// Passed to IconLoader.Load together with IconFile, the base ability's sprite and the
            /// name.
            /// </summary>
            public IconStyle Icon;
            public System.Func<bool> Enabled;                // checked at registration time so disabling in config takes effect next launch
            public System.Action<GameObject, GameObject> Build; // clone, base ability's prefab
        }
        /// <summary>
        /// Parent of every clone, shared across calls; it is created lazily, kept across scene
        /// loads, and left inactive.
        /// </summary>
        private static GameObject templateRoot;
        /// <summary>
        /// Set only once the icon list has been found, so a call that finds no list leaves the next
        /// hook free to try again.
        /// </summary>
        private static bool registered;
        internal static int AddedCount;   // how many entries were appended; read by the grid reflow

        /// <summary>
        /// Safe to call repeatedly: it returns at once if already registered or if
        /// SteamManager.instance is null.
        /// </summary>
        public static void EnsureRegistered()
        {
            if (registered || SteamManager.instance == null) return;

            // abilityIconsFull is a non-public field, so it is read through Traverse reflection.
            NamedSpriteList list = Traverse.Create(SteamManager.instance).Field("abilityIconsFull").GetValue<NamedSpriteList>();
            if (list == null || list.sprites == null) { Plugin.Log.LogWarning("Ability list not ready yet; will retry."); return; }
            // Set before the loop, so an ability that fails inside the loop is logged and is not
            // retried on a later call.
            registered = true;

            Plugin.Log.LogInfo("Game abilities: " + string.Join(", ", list.sprites.Select(s => s.name)));

            // Runs before any custom entries are appended in this pass, so it sees the game's own
            // sprites.
            IconLoader.MeasureStandardRadius(list.sprites);

            if (templateRoot == null)
            {
                templateRoot = new GameObject("BoplModKit_AbilityTemplates");
                Object.DontDestroyOnLoad(templateRoot);
                templateRoot.SetActive(false); // keep the clones inert until the game actually instantiates them on pickup
            }

            // Entries are appended in declaration order. If all eight definitions are enabled and
            // none is present yet, AddedCount reaches 8 and the new indices follow the last
            // original one.
            foreach (CustomAbility def in Abilities)
            {
                // Disabled definitions add nothing and are not counted in AddedCount.
                if (!def.Enabled()) continue;
                if (list.IndexOf(def.Name) >= 0) continue; // already in the list

                // FindIndex returns the first case-insensitive match.
                int baseIndex = list.sprites.FindIndex(s => string.Equals(s.name, def.BaseAbility, System.StringComparison.OrdinalIgnoreCase));
                // A missing base ability, or one without a prefab, is logged and skipped; the
                // remaining definitions still run.
                if (baseIndex < 0 || list.sprites[baseIndex].associatedGameObject == null)
                {
                    Plugin.Log.LogError($"Cannot add '{def.Name}': base ability '{def.BaseAbility}' not found.");
                    continue;
                }
                NamedSprite baseEntry = list.sprites[baseIndex];

                try
                {
                    // Parenting to the inactive root keeps the clone inactive in the hierarchy.
                    // Build receives the clone plus the untouched original prefab.
                    GameObject copy = Object.Instantiate(baseEntry.associatedGameObject, templateRoot.transform);
                    copy.name = def.Name;
                    def.Build(copy, baseEntry.associatedGameObject);

                    // The entry is appended and counted only after both Build and Load have
                    // returned without throwing.
                    Sprite spr = IconLoader.Load(def.IconFile, baseEntry.sprite, def.Name, def.Icon);
                    list.sprites.Add(new NamedSprite(def.Name, spr, copy, def.IsOffensive));
                    AddedCount++;
                    Plugin.Log.LogInfo($"Added ability '{def.Name}' (cloned from {baseEntry.name}) at index {list.sprites.Count - 1}.");
                }
                catch (System.Exception e) { Plugin.Log.LogError($"Failed to add '{def.Name}': {e}"); }
            }
        }

        // --- small helpers shared by the ability-specific code ---

        // Converts a float to the game's fixed-point type.
        internal static Fix F(float v) { return (Fix)v; }
    }

    // The grid builds its icon entries in Awake, so this must run before it (registration is
    // idempotent).
    [HarmonyPatch(typeof(SteamManager), "Awake")]
    internal static class SteamManager_Awake_Patch
    {
        /// <summary>
        /// A postfix, so the game's own Awake has already run before registration checks
        /// SteamManager.instance.
        /// </summary>
        private static void Postfix() { AbilityRegistry.EnsureRegistered(); }
    }

    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class AbilityGrid_Awake_Patch
    {
        /// <summary>
        /// A prefix, so the new entries are in the list before the grid's Awake builds its icons
        /// and before the scroll postfix reads AddedCount.
        /// </summary>
        private static void Prefix() { AbilityRegistry.EnsureRegistered(); }
    }
}
