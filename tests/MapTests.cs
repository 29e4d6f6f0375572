/*
 * Checks the custom map loader, the level dump, the forced level and the version tag shown online.
 * Maps are JSON files written into the plugin's maps folder. Loading level 2 through GameContent
 * replaces its platforms with copies placed by the file, and Layout and Spawns turn the result
 * into strings compared with the stock layout. The version tests wake the version label and read
 * the suffix after the game version, clearing OnlineCompat's private cached tag to act as a fresh
 * start. Every test deletes the maps folder and restores config, Constants.version and the cache
 * in finally.
 */
using System;
using System.IO;
using System.Linq;
using BoplModKit.Online;
using BoplModKit.Stubs;
using HarmonyLib;
using TMPro;
using Xunit;

namespace BoplModKit.Tests
{
    /// <summary>Jobs 14-16: custom maps, the forced level and the online version tag.</summary>
    public class MapTests
    {
        /// <summary>
        /// The maps folder under the plugin directory. WriteMap creates it and each test deletes it
        /// afterwards.
        /// </summary>
        private static readonly string MapsDir = Path.Combine(LoadedGame.PluginDir, "maps");

        /// <summary>The level's stock layout as Layout describes it.</summary>
        private static readonly string[] Stock =
        {
            "Ground 0.00,-4.00 0.0 8.00x1.00 r0.50",
            "Ledge -7.00,3.00 0.0 2.50x0.50 r0.50",
            "Mover 6.00,2.00 30.0 2.00x0.50 r0.50",
        };

        /// <summary>Loads level 2 as the game does and runs a frame, so removed platforms are gone.</summary>
        private static GameSessionHandler Load()
        {
            GameSessionHandler handler = GameContent.LoadLevel(2);
            Engine.Frame();
            return handler;
        }

        private static void Unload(GameSessionHandler handler)
        {
            // The level object is destroyed first and then the handler, both immediately, so the
            // next Load starts fresh.
            UnityEngine.Object.DestroyImmediate(handler.Level);
            UnityEngine.Object.DestroyImmediate(handler.gameObject);
        }

        /// <summary>Each platform of the level: name, position, rotation in degrees, half extents, bevel.</summary>
        private static string[] Layout(GameSessionHandler handler)
        {
            // Rotation is stored in radians and printed in degrees, so the stock Mover reads
            // "30.0".
            return handler.Level.GetComponentsInChildren<StickyRoundedRectangle>().Select(p =>
            {
                FixTransform ft = p.GetComponent<FixTransform>();
                DPhysicsRoundedRect shape = p.GetComponent<DPhysicsRoundedRect>();
                return string.Format("{0} {1:F2},{2:F2} {3:F1} {4:F2}x{5:F2} r{6:F2}", p.gameObject.name,
                    (float)ft.position.x, (float)ft.position.y, (float)ft.rotation * UnityEngine.Mathf.Rad2Deg,
                    (float)shape.halfExtents.x, (float)shape.halfExtents.y, (float)shape.radius);
            }).ToArray();
        }

        private static string Spawns(GameSessionHandler handler)
        {
            // Spawn coordinates use default float formatting, so whole values print without
            // decimals, as in "-6,-2".
            return string.Join(" ", handler.teamSpawns.Select(s => (float)s.x + "," + (float)s.y));
        }

        private static void WriteMap(string file, string json)
        {
            Directory.CreateDirectory(MapsDir);
            File.WriteAllText(Path.Combine(MapsDir, file), json);
        }

        [Fact]
        public void CustomMap_ReplacesTheLevelsPlatformsWithPlacedCopies_AndItsSpawns()
        {
            LoadedGame.Ensure();
            // The first platform has no copyFrom and becomes a Ground copy rotated 90 degrees. The
            // second copies platform 1, the Ledge.
            WriteMap("cave.json", "{ \"name\": \"Cave\", \"level\": 2, \"spawns\": [[-1, 2], [1, 2]], \"platforms\": ["
                + "{ \"x\": 1, \"y\": -3, \"halfWidth\": 3, \"halfHeight\": 0.5, \"rotation\": 90 },"
                + "{ \"x\": -2, \"y\": 4, \"halfWidth\": 9, \"copyFrom\": 1 } ] }");
            GameSessionHandler level = Load();
            try
            {
                // The resizable ground is resized; the fixed ledge keeps its size.
                Assert.Equal(new[]
                {
                    "Ground (custom) 1.00,-3.00 90.0 3.00x0.50 r1.00",
                    "Ledge (custom) -2.00,4.00 0.0 2.50x0.50 r0.50",
                }, Layout(level));
                // The file's two spawns replace the first two of four; the last two stay stock.
                Assert.Equal("-1,2 1,2 -7,5 6,5", Spawns(level));
            }
            finally
            {
                Unload(level);
                Directory.Delete(MapsDir, true);
            }
        }

        [Fact]
        public void CustomMap_SkipsMapsNotForThisLevel_LogsBadFiles_ClampsCopyFrom_AndObeysMapsEnabled()
        {
            LoadedGame.Ensure();
            const string platform = "{ \"x\": 0, \"y\": 0 }";
            // A map for level 3, a disabled map, an empty platform list and a truncated file all
            // leave level 2 stock.
            WriteMap("other.json", "{ \"level\": 3, \"platforms\": [" + platform + "] }");
            WriteMap("disabled.json", "{ \"level\": 2, \"enabled\": false, \"platforms\": [" + platform + "] }");
            WriteMap("empty.json", "{ \"level\": 2, \"platforms\": [] }");
            WriteMap("bad.json", "{ \"level\": 2, \"platforms\": [");
            // The log length is taken before loading, so only lines added by this load are
            // searched.
            int logged = PluginLoader.Log.Count;
            GameSessionHandler level = Load();
            try
            {
                Assert.Equal(Stock, Layout(level));
                Assert.Equal("-6,-2 6,-2 -7,5 6,5", Spawns(level));
                Assert.Contains(PluginLoader.Log.Skip(logged), l => l.Contains("Could not read map bad.json"));
                Unload(level);

                // A good file beside the bad one is used; short and missing spawns keep theirs.
                WriteMap("good.json", "{ \"level\": 2, \"spawns\": [[3], null, [4, 4]], \"platforms\": ["
                    + "{ \"x\": 5, \"y\": 1, \"copyFrom\": 9 }, { \"x\": -5, \"y\": 1, \"copyFrom\": -1, \"halfWidth\": 2 } ] }");
                level = Load();
                Assert.Equal(new[]
                {
                    "Mover (custom) 5.00,1.00 0.0 2.00x0.50 r0.50",
                    "Ground (custom) -5.00,1.00 0.0 2.00x1.00 r1.00",
                }, Layout(level));
                Assert.Equal("-6,-2 6,-2 4,4 6,5", Spawns(level));
                Unload(level);

                // With maps turned off, good.json is ignored and the level stays stock.
                Plugin.CustomMapsEnabled.Value = false;
                level = Load();
                Assert.Equal(Stock, Layout(level));
            }
            finally
            {
                Plugin.CustomMapsEnabled.Value = true;
                Unload(level);
                Directory.Delete(MapsDir, true);
            }
        }

        [Fact]
        public void DumpLevelLayouts_WritesLayoutAndInfo_AndTheEnabledDumpLoadsBackTheSameLayout()
        {
            LoadedGame.Ensure();
            // With dumping on, loading writes the layout and an info file under maps/dumps and
            // leaves the level stock.
            Plugin.DumpLevelLayouts.Value = true;
            GameSessionHandler level = Load();
            try
            {
                Assert.Equal(Stock, Layout(level));
                string dump = Path.Combine(MapsDir, "dumps", "level_02_Ledges_2.json");
                string info = File.ReadAllText(Path.ChangeExtension(dump, ".info.txt"));
                Assert.Contains("\"Mover\"", info);
                Assert.Contains("\"ice\"", info);
                Assert.Contains("\"land\"", info);
                Unload(level);

                Plugin.DumpLevelLayouts.Value = false;
                string json = File.ReadAllText(dump);
                // The dump is saved disabled so it does not apply as it is. The test enables it
                // and writes it as an ordinary map.
                Assert.Contains("\"enabled\": false", json);
                WriteMap("level_02_Ledges_2.json", json.Replace("\"enabled\": false", "\"enabled\": true"));
                level = Load();
                // Every copy is made from its own original and takes the dumped place and shape.
                Assert.Equal(Stock.Select(s => s.Insert(s.IndexOf(' '), " (custom)")), Layout(level));
                Assert.Equal("-6,-2 6,-2 -7,5 6,5", Spawns(level));
            }
            finally
            {
                Plugin.DumpLevelLayouts.Value = false;
                Unload(level);
                Directory.Delete(MapsDir, true);
            }
        }

        [Fact]
        public void ForceLevel_BothPickersReturnIt_AndMinusOneLeavesTheRotation()
        {
            LoadedGame.Ensure();
            // Traverse reads the private static byte currentLevel that both pickers set.
            Traverse current = Traverse.Create(typeof(GameSession)).Field("currentLevel");
            Plugin.ForceLevel.Value = 5;
            try
            {
                Assert.Equal(5, GameSession.RandomBagLevel());
                Assert.Equal(5, GameSession.NextLevel());
                Assert.Equal((byte)5, current.GetValue<byte>());

                Plugin.ForceLevel.Value = -1;
                // With -1 the rotation continues from the stored 5 to 6.
                Assert.Equal(6, GameSession.NextLevel());
                Assert.Equal((byte)6, current.GetValue<byte>());
                int drawn = GameSession.RandomBagLevel();
                // A random draw is also stored as the current level.
                Assert.Equal((byte)drawn, current.GetValue<byte>());
            }
            finally
            {
                Plugin.ForceLevel.Value = -1;
            }
        }

        [Fact]
        public void VersionLabel_ShowsTheTaggedVersion_OnceAfterASecondAwake()
        {
            LoadedGame.Ensure();
            string version = Constants.version;
            // The text before " | mods " is the game's own version, even if an earlier wake
            // already tagged Constants.version.
            string game = version.Split(" | mods ")[0];
            TextMeshProUGUI first = GameContent.WakeVersionLabel();
            TextMeshProUGUI second = null;
            try
            {
                // Expected form: the game version, " | mods ", the mod's name and version, then
                // "#" and six lowercase hex digits.
                Assert.Matches("^" + game.Replace(".", "\\.") + @" \| mods Bobl Mods 0\.2\.0 #[0-9a-f]{6}$", first.text);
                // Waking the label also writes the tagged text back to Constants.version.
                Assert.Equal(first.text, Constants.version);
                second = GameContent.WakeVersionLabel();
                // A second wake does not append another tag.
                Assert.Equal(first.text, second.text);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(first.gameObject);
                if (second != null) UnityEngine.Object.DestroyImmediate(second.gameObject);
                Constants.version = version;
            }
        }

        [Fact]
        public void VersionTag_OnTheNextStart_FollowsHashedSettingsAndMapFiles_NotCpuOrDumpSettings()
        {
            LoadedGame.Ensure();
            string version = Constants.version;
            // Traverse reaches OnlineCompat's private static "tag". Its value is saved so finally
            // can restore it.
            Traverse cache = Traverse.Create(typeof(OnlineCompat)).Field("tag");
            object cached = cache.GetValue();
            // A new start: the cached tag is gone and the label wakes again.
            Func<string> start = () =>
            {
                cache.SetValue(null);
                TextMeshProUGUI label = GameContent.WakeVersionLabel();
                UnityEngine.Object.DestroyImmediate(label.gameObject);
                return label.text;
            };
            try
            {
                string stock = start();
                Plugin.CpuAggression.Value = 0.9f;
                Plugin.DumpLevelLayouts.Value = true;
                // CPU aggression and the dump setting leave the tag unchanged.
                Assert.Equal(stock, start());
                Plugin.ResizeFixedPlatforms.Value = true;
                Assert.NotEqual(stock, start());
                Plugin.ResizeFixedPlatforms.Value = false;
                // Setting ResizeFixedPlatforms back gives the stock tag again, so the tag depends
                // on current values and not on earlier ones.
                Assert.Equal(stock, start());

                WriteMap("cave.json", "{ \"level\": 2 }");
                string withMap = start();
                Assert.NotEqual(stock, withMap);
                WriteMap("cave.json", "{ \"level\": 3 }");
                // Both adding a map file and changing its contents change the tag.
                Assert.NotEqual(withMap, start());

                // With maps off, map files no longer count.
                Plugin.CustomMapsEnabled.Value = false;
                string mapsOff = start();
                WriteMap("cave.json", "{ \"level\": 4 }");
                Assert.Equal(mapsOff, start());
            }
            finally
            {
                // The saved text is parsed with the invariant culture, so its decimal point reads
                // the same on any locale.
                Plugin.CpuAggression.Value = float.Parse(LoadedGame.SavedAggression, System.Globalization.CultureInfo.InvariantCulture);
                Plugin.DumpLevelLayouts.Value = false;
                Plugin.ResizeFixedPlatforms.Value = false;
                Plugin.CustomMapsEnabled.Value = true;
                if (Directory.Exists(MapsDir)) Directory.Delete(MapsDir, true);
                cache.SetValue(cached);
                Constants.version = version;
            }
        }
    }
}
