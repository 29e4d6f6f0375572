/*
 * Entry point of the mod. When BepInEx loads it, Awake stores the plugin instance, the logger and
 * the install folder in static fields. It then binds each tuning value to the BepInEx config file,
 * grouped into sections by ability, CPU opponents and maps. Next it applies the assembly's Harmony
 * patches and creates the status and CPU menu overlays. Other code reads the static ConfigEntry
 * fields directly, so they are null until Awake has run.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;

namespace BoplModKit
{
    /// <summary>
    /// Registers the class with BepInEx using the three constants below, so the loader sees the
    /// same identity that Awake logs.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake. BepInEx names the plugin's config file
        /// after this GUID, so changing it starts a fresh config and leaves saved settings behind.
        /// </summary>
        public const string Guid = "local.boplmodkit";
        public const string Name = "Bobl Mods";
        /// <summary>
        /// Only reported to BepInEx and written into the load message at the end of Awake.
        /// </summary>
        public const string Version = "0.2.0";

        /// <summary>
        /// Set at the start of Awake and null before that.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static copy of BaseUnityPlugin.Logger, so static patch and helper classes can log
        /// without a plugin reference.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Folder holding the plugin DLL, taken from Info.Location in Awake. The maps setting's
        /// description says layouts are read from a maps folder and dumps written to maps/dumps/.
        /// </summary>
        internal static string PluginDir;

        // Config
        internal static ConfigEntry<bool> RocketHopEnabled;
        /// <summary>
        /// Rocket Hop tuning values. The units (seconds, speed, momentum) come from the
        /// descriptions given when they are bound in Awake.
        /// </summary>
        internal static ConfigEntry<float> RocketHopCooldown;
        internal static ConfigEntry<float> RocketHopWindup;
        internal static ConfigEntry<float> RocketHopSpeed;
        internal static ConfigEntry<float> RocketHopKnockback;
        internal static ConfigEntry<float> RocketHopHover;
        internal static ConfigEntry<bool> ShieldEnabled;
        internal static ConfigEntry<float> ShieldDuration;
        internal static ConfigEntry<float> ShieldCooldown;
        internal static ConfigEntry<float> ShieldRadius;
        internal static ConfigEntry<float> ShieldPush;
        internal static ConfigEntry<bool> FreezeEnabled;
        internal static ConfigEntry<float> FreezeDuration;
        internal static ConfigEntry<bool> SpeedEnabled;
        internal static ConfigEntry<float> SpeedDuration;
        internal static ConfigEntry<float> SpeedMultiplier;
        internal static ConfigEntry<float> SpeedCooldown;
        internal static ConfigEntry<bool> BatEnabled;
        internal static ConfigEntry<float> BatCooldown;
        internal static ConfigEntry<float> BatReach;
        internal static ConfigEntry<float> BatLaunchSpeed;
        internal static ConfigEntry<float> BatUpwardAngle;
        internal static ConfigEntry<float> BatTumbleSeconds;
        internal static ConfigEntry<bool> GlueEnabled;
        internal static ConfigEntry<float> GlueSlowMultiplier;
        internal static ConfigEntry<float> GlueJumpMultiplier;
        internal static ConfigEntry<float> GlueSplatRadius;
        internal static ConfigEntry<float> GlueOnPlayerSeconds;
        /// <summary>
        /// Upper bound on goo splats alive at once. Its description says the oldest splat
        /// disappears once this is exceeded.
        /// </summary>
        internal static ConfigEntry<int> GlueMaxSplats;
        internal static ConfigEntry<float> GlueGravityMultiplier;
        internal static ConfigEntry<float> GlueDashMultiplier;
        /// <summary>
        /// Comma-separated list of ability names rather than a single value. Its description says
        /// these abilities remove goo from a player.
        /// </summary>
        internal static ConfigEntry<string> GlueCleansedBy;
        internal static ConfigEntry<bool> DisarmEnabled;
        internal static ConfigEntry<int> DisarmMaxRemoved;
        internal static ConfigEntry<bool> SplitterEnabled;
        internal static ConfigEntry<int> SplitterClones;
        internal static ConfigEntry<float> SplitterTinyScale;
        /// <summary>
        /// CPU settings. Count is described as 0-3 and changeable with C in character select;
        /// Fights false makes CPUs stand still as test dummies.
        /// </summary>
        internal static ConfigEntry<int> CpuCount;
        internal static ConfigEntry<string> CpuAbilities;
        internal static ConfigEntry<float> CpuAggression;
        internal static ConfigEntry<float> CpuRange;
        internal static ConfigEntry<bool> CpuFights;
        internal static ConfigEntry<bool> CustomMapsEnabled;
        internal static ConfigEntry<bool> DumpLevelLayouts;
        /// <summary>
        /// A value of -1 is described as keeping the normal random level rotation. Any other value
        /// is a level index, applied after the first round in local play.
        /// </summary>
        internal static ConfigEntry<int> ForceLevel;
        internal static ConfigEntry<bool> ResizeFixedPlatforms;

        /// <summary>
        /// Runs once when BepInEx loads the plugin. The order matters: the static fields and config
        /// entries are filled before patching, so patched methods that read them never see null
        /// entries.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Info.Location is the full path of the plugin DLL; GetDirectoryName strips the file
            // name and keeps its folder.
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Config.Bind returns the value already saved under this section and key, or writes
            // the default and description into the file if the key is absent. Renaming a section
            // or key therefore drops the user's saved value.
            RocketHopEnabled = Config.Bind("Rocket Hop", "Enabled", true, "Add the Rocket Hop ability to the ability list.");
            RocketHopCooldown = Config.Bind("Rocket Hop", "Cooldown", 2.5f, "Cooldown in seconds.");
            RocketHopWindup = Config.Bind("Rocket Hop", "WindupSeconds", 0.2f, "How long you can aim before launching.");
            RocketHopSpeed = Config.Bind("Rocket Hop", "LaunchSpeed", 75f, "Self-propelled launch speed (Dash exits at 100).");
            RocketHopKnockback = Config.Bind("Rocket Hop", "LaunchMomentum", 55f, "Extra momentum that decays like knockback, so the hop carries.");
            RocketHopHover = Config.Bind("Rocket Hop", "HoverSeconds", 2f, "After launching, hover without gravity for this long (0 = off).");
            ShieldEnabled = Config.Bind("Bubble", "Enabled", true, "Add the Bubble ability (protective bubble everything bounces off).");
            ShieldDuration = Config.Bind("Bubble", "DurationSeconds", 5f, "How long the bubble lasts.");
            ShieldCooldown = Config.Bind("Bubble", "Cooldown", 12f, "Cooldown in seconds (counted from when you cast it).");
            ShieldRadius = Config.Bind("Bubble", "Radius", 2.5f, "Bubble radius in world units; anything entering it bounces off.");
            ShieldPush = Config.Bind("Bubble", "PlayerKnockback", 40f, "How hard other players are knocked away when they touch the bubble.");
            FreezeEnabled = Config.Bind("Freeze Ray", "Enabled", true, "Add the Freeze Ray ability.");
            FreezeDuration = Config.Bind("Freeze Ray", "FreezeSeconds", 1.5f, "How long a hit player is frozen.");
            SpeedEnabled = Config.Bind("Super Speed", "Enabled", true, "Add the Super Speed ability.");
            SpeedDuration = Config.Bind("Super Speed", "DurationSeconds", 2f, "How long Super Speed lasts.");
            SpeedMultiplier = Config.Bind("Super Speed", "SpeedMultiplier", 2f, "Run speed and acceleration multiplier.");
            SpeedCooldown = Config.Bind("Super Speed", "Cooldown", 8f, "Cooldown in seconds.");
            BatEnabled = Config.Bind("Baseball Bat", "Enabled", true, "Add the Baseball Bat ability.");
            BatCooldown = Config.Bind("Baseball Bat", "Cooldown", 3f, "Cooldown in seconds.");
            BatReach = Config.Bind("Baseball Bat", "Reach", 2.6f, "How far the swing reaches (world units).");
            BatLaunchSpeed = Config.Bind("Baseball Bat", "LaunchSpeed", 60f, "How hard a hit player is flung (Magnet Gun-style tumble).");
            BatUpwardAngle = Config.Bind("Baseball Bat", "UpwardAngle", 0.6f, "How much hits angle upward (0 = straight along the swing, 1 = 45 degrees up).");
            BatTumbleSeconds = Config.Bind("Baseball Bat", "TumbleSeconds", 0.45f, "How long a hit player tumbles out of control before landing normally.");
            GlueEnabled = Config.Bind("Glue Gun", "Enabled", true, "Add the Glue Gun ability.");
            GlueSlowMultiplier = Config.Bind("Glue Gun", "SlowMultiplier", 0.35f, "Movement speed while touching goo (0.35 = 35% of normal).");
            GlueJumpMultiplier = Config.Bind("Glue Gun", "JumpMultiplier", 0.6f, "Jump strength while touching goo.");
            GlueSplatRadius = Config.Bind("Glue Gun", "SplatRadius", 1.4f, "Size of each goo splat (world units).");
            GlueOnPlayerSeconds = Config.Bind("Glue Gun", "GooedPlayerSeconds", 0f, "How long a player hit directly stays gooed (0 = rest of the round, until cleansed).");
            GlueGravityMultiplier = Config.Bind("Glue Gun", "GooedGravityMultiplier", 2f, "Gooed players are heavy: gravity multiplier while gooed.");
            GlueDashMultiplier = Config.Bind("Glue Gun", "GooedDashMultiplier", 0.5f, "Gooed players' Dash distance and Rocket Hop launch are multiplied by this (and Rocket Hop loses its hover).");
            DisarmEnabled = Config.Bind("Disarm Ray", "Enabled", true, "Add the Disarm Ray ability.");
            DisarmMaxRemoved = Config.Bind("Disarm Ray", "MaxRemoved", 3, "How many of a player's abilities can be taken away in one round (1-3).");
            SplitterEnabled = Config.Bind("Splitter", "Enabled", true, "Add the Splitter ability.");
            SplitterClones = Config.Bind("Splitter", "Copies", 3, "Extra tiny copies made per hit (1-5; the game also caps total clones).");
            SplitterTinyScale = Config.Bind("Splitter", "SizeMultiplier", 0.5f, "Size multiplier applied to the player and all copies per hit (game minimum is 0.3).");
            CpuCount = Config.Bind("CPU", "Count", 0, "CPU opponents in local games (0-3). Press C in character select to change it.");
            CpuAbilities = Config.Bind("CPU", "Abilities", "random", "CPU abilities: 'random', or a comma list of ability names, e.g. 'Baseball Bat,Glue Gun,Bubble' (missing slots are random).");
            CpuAggression = Config.Bind("CPU", "Aggression", 0.6f, "0 = passive, 1 = uses abilities as often as possible.");
            CpuRange = Config.Bind("CPU", "AbilityRange", 14f, "CPUs use abilities when an opponent is closer than this.");
            CpuFights = Config.Bind("CPU", "Fights", false, "false = CPUs stand still (test dummies). true = CPUs move, jump and use abilities.");
            // Bound here, after the CPU entries, but still grouped under the Glue Gun section
            // because the section name decides placement. The default lists two ability names.
            GlueCleansedBy = Config.Bind("Glue Gun", "CleansedBy", "Teleport,Rock", "Abilities that remove goo from a player (shape-shifting). Dying or being revived also removes it.");
            GlueMaxSplats = Config.Bind("Glue Gun", "MaxSplats", 40, "Most goo splats at once; the oldest disappears beyond this.");

            // Map settings. Custom maps replace levels with JSON layouts, and DumpLevelLayouts
            // writes each level's original layout when it loads.
            CustomMapsEnabled = Config.Bind("Maps", "Enabled", true, "Replace levels with JSON layouts from the maps folder.");
            DumpLevelLayouts = Config.Bind("Maps", "DumpLevelLayouts", false, "Write each level's original layout to maps/dumps/ when it loads.");
            ResizeFixedPlatforms = Config.Bind("Maps", "ResizeFixedPlatforms", false, "Experimental: apply halfWidth/halfHeight/bevel to level platforms that are normally fixed-size (may render them invisible).");
            ForceLevel = Config.Bind("Maps", "ForceLevel", -1, "Always play this level index after the first round (-1 = normal random rotation). Local play only.");
            // PatchAll with no argument applies every HarmonyPatch class in this assembly. Among
            // these is the per-player UpdatePlayer postfix that ticks status timers and the
            // match-start Init postfix that clears them.
            new Harmony(Guid).PatchAll();
            // Overlays are created after patching, so both exist before any patched game code can
            // run against them.
            Status.StatusVisuals.Create();
            Cpu.CpuMenuOverlay.Create();
            // Confirms in the BepInEx log which version loaded and from which folder.
            Log.LogInfo(Name + " " + Version + " loaded from " + PluginDir);
        }
    }
}
