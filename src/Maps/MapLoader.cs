/*
 * Replaces a level's ground pieces with platforms from a JSON map file, and can write the stock
 * layout to disk. A Harmony prefix on GameSessionHandler.Awake calls OnLevelAwake, which collects
 * the live ground pieces under the level root. It may dump them to maps/dumps, then looks up the
 * first enabled map for this level index. Each platform entry clones a chosen original, places and
 * rotates it through its FixTransform, and resizes it when a ResizablePlatform is available. The
 * originals are destroyed and team spawns overridden only after at least one copy exists. Map
 * files hold rotations in degrees, while FixTransform uses radians.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplModKit.Maps
{
    // Runs before GameSessionHandler.Awake.
    // Replaces the artist-drawn ground pieces with a map file when one exists, and
    // can log the stock layout so maps can be made.
    [HarmonyPatch(typeof(GameSessionHandler), "Awake")]
    internal static class GameSessionHandler_Awake_Patch
    {
        /// <summary>
        /// Errors are caught and logged here, so a bad map leaves the level as built and Awake
        /// still runs.
        /// </summary>
        private static void Prefix(GameSessionHandler __instance)
        {
            try
            {
                MapLoader.OnLevelAwake(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Map loader failed, level left unchanged: " + e);
            }
        }
    }

    internal static class MapLoader
    {
        private const float Rad2Deg = Mathf.Rad2Deg;
        /// <summary>
        /// Static, so the fixed-size notice appears once per process rather than once per level.
        /// </summary>
        private static bool warnedFixedSize = false;

        private static string MapsDir
        {
            get { return Path.Combine(Plugin.PluginDir, "maps"); }
        }

        internal static void OnLevelAwake(GameSessionHandler gsh)
        {
            Scene scene = SceneManager.GetActiveScene();
            // The level index is the build index minus 6; scenes below that give a negative index
            // and are skipped. Build index 8 gives level 2.
            int levelIndex = scene.buildIndex - 6;
            if (gsh.Level == null || levelIndex < 0) return;

            // The search covers the whole root of the level object and drops pieces already
            // destroyed; the array order sets the copyFrom indexes.
            StickyRoundedRectangle[] grounds = gsh.Level.transform.root
                .GetComponentsInChildren<StickyRoundedRectangle>()
                .Where(g => g != null && !g.IsDestroyed).ToArray();

            // The dump runs before the custom map check, so it records the stock layout even when
            // a map then replaces it.
            if (Plugin.DumpLevelLayouts.Value)
            {
                Dump(gsh, scene, levelIndex, grounds);
            }

            if (!Plugin.CustomMapsEnabled.Value || grounds.Length == 0) return;

            MapFile map = FindMap(levelIndex);
            if (map == null) return;

            Plugin.Log.LogInfo(string.Format("Loading custom map '{0}' over level {1} ({2}).",
                map.name, levelIndex, scene.name));
            // Originals are logged before any copy is made, so their render data can be compared
            // with the copies logged in SpawnPlatform.
            for (int i = 0; i < grounds.Length; i++) LogRenderInfo("original", grounds[i].gameObject);

            int spawned = 0;
            foreach (PlatformDef p in map.platforms)
            {
                // copyFrom is clamped to a valid index: -1 picks piece 0, and 99 with 5 pieces
                // picks piece 4.
                StickyRoundedRectangle template = grounds[Mathf.Clamp(p.copyFrom, 0, grounds.Length - 1)];
                if (SpawnPlatform(template, p)) spawned++;
            }

            if (spawned == 0)
            {
                Plugin.Log.LogWarning("Custom map produced no platforms; keeping the original level.");
                return;
            }

            // The copies were instantiated already, so destroying the templates now does not
            // affect them.
            foreach (StickyRoundedRectangle g in grounds)
            {
                Updater.DestroyFix(g.gameObject);
            }

            if (map.spawns != null)
            {
                // Spawns replace team spawns in order. Extra entries are ignored, entries with
                // fewer than two numbers are skipped, and teams without an entry keep the stock
                // spawn.
                for (int i = 0; i < map.spawns.Count && i < gsh.teamSpawns.Length; i++)
                {
                    float[] s = map.spawns[i];
                    if (s == null || s.Length < 2) continue;
                    gsh.teamSpawns[i] = new Vec2((Fix)s[0], (Fix)s[1]);
                }
            }

            Plugin.Log.LogInfo(string.Format("Custom map '{0}': {1} platforms, {2} originals removed.",
                map.name, spawned, grounds.Length));
        }

        private static bool SpawnPlatform(StickyRoundedRectangle template, PlatformDef p)
        {
            Transform parent = template.transform.parent;
            // The clone gets the template's parent, so it sits in the same place in the hierarchy
            // as the original.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent);
            go.name = template.gameObject.name + " (custom)";

            Vec2 center = new Vec2((Fix)p.x, (Fix)p.y);
            // Degrees to radians: 90 becomes about 1.5708.
            Fix angle = (Fix)(p.rotation / Rad2Deg);

            FixTransform ft = go.GetComponent<FixTransform>();
            // A clone without a FixTransform is destroyed and not counted as spawned.
            if (ft == null)
            {
                UnityEngine.Object.Destroy(go);
                return false;
            }
            // The private _position and _rotation fields are written through reflection as well as
            // the public properties.
            Traverse ftTr = Traverse.Create(ft);
            ftTr.Field("_position").SetValue(center);
            ftTr.Field("_rotation").SetValue(angle);
            ft.position = center;
            ft.rotation = angle;

            // Each size has a floor of 0.05, so zero or negative values in the file become 0.05.
            Fix halfHeight = (Fix)Mathf.Max(0.05f, p.halfHeight);
            Fix halfWidth = (Fix)Mathf.Max(0.05f, p.halfWidth);
            Fix bevel = (Fix)Mathf.Max(0.05f, p.bevel);

            ResizablePlatform rp = go.GetComponent<ResizablePlatform>();
            // A ResizablePlatform is added only when the setting is on and the piece has an
            // AnimateVelocity; if adding fails, the piece keeps the template's size.
            if (rp == null && Plugin.ResizeFixedPlatforms.Value && go.GetComponent<AnimateVelocity>() != null)
            {
                try { rp = go.AddComponent<ResizablePlatform>(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not make platform resizable: " + e.Message);
                    rp = null;
                }
            }
            if (rp != null)
            {
                // Height comes before width in this call.
                rp.ResizePlatform(halfHeight, halfWidth, bevel, true);
            }
            else if (!warnedFixedSize)
            {
                warnedFixedSize = true;
                Plugin.Log.LogInfo("Level platforms are fixed-size: halfWidth/halfHeight/bevel are ignored, pick the shape with copyFrom instead.");
            }

            LogRenderInfo("custom", go);
            return true;
        }

        // First enabled map file whose level index matches.
        private static MapFile FindMap(int levelIndex)
        {
            // Files are checked in the order Directory.GetFiles returns, which .NET does not
            // guarantee to be sorted, so with two matching maps either may win.
            string dir = MapsDir;
            if (!Directory.Exists(dir)) return null;
            string[] files = Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly);
            foreach (string f in files)
            {
                try
                {
                    MapFile m = JsonConvert.DeserializeObject<MapFile>(File.ReadAllText(f));
                    if (m != null && m.enabled && m.level == levelIndex
                        && m.platforms != null && m.platforms.Count > 0)
                    {
                        // A map without a name is named after its file, e.g. castle.json becomes
                        // castle.
                        if (string.IsNullOrEmpty(m.name)) m.name = Path.GetFileNameWithoutExtension(f);
                        return m;
                    }
                }
                catch (Exception e)
                {
                    // An unreadable or malformed file is logged and skipped, and the search goes
                    // on with the next file.
                    Plugin.Log.LogError("Could not read map " + Path.GetFileName(f) + ": " + e.Message);
                }
            }
            return null;
        }

        // ---- layout dump ----------------------------------------------------

        private static void Dump(GameSessionHandler gsh, Scene scene, int levelIndex, StickyRoundedRectangle[] grounds)
        {
            MapFile m = new MapFile();
            m.name = scene.name + " (original)";
            m.level = levelIndex;
            // A dump is written disabled, so copying it into the maps folder changes nothing until
            // enabled is set to true.
            m.enabled = false;
            m.spawns = new List<float[]>();
            foreach (Vec2 s in gsh.teamSpawns) m.spawns.Add(new float[] { (float)s.x, (float)s.y });

            foreach (StickyRoundedRectangle g in grounds)
            {
                FixTransform ft = g.GetComponent<FixTransform>();
                DPhysicsRoundedRect ext = g.GetComponent<DPhysicsRoundedRect>();
                // Pieces missing either component are left out. copyFrom uses the index in the
                // full array, so it still points at the right original.
                if (ft == null || ext == null) continue;
                Vec2 d = ext.CalcExtents();
                PlatformDef p = new PlatformDef();
                p.x = (float)ft.serializedPosition.x;
                p.y = (float)ft.serializedPosition.y;
                p.halfWidth = (float)d.x;
                p.halfHeight = (float)d.y;
                p.bevel = (float)ext.radius;
                // Radians to degrees, matching what SpawnPlatform expects to read back.
                p.rotation = (float)ft.serializedRotation * Rad2Deg;
                p.copyFrom = Array.IndexOf(grounds, g);
                m.platforms.Add(p);
            }

            string dir = Path.Combine(MapsDir, "dumps");
            Directory.CreateDirectory(dir);
            // Level 3 in a scene called "Level 3" gives level_03_Level_3.json.
            string path = Path.Combine(dir, string.Format("level_{0:D2}_{1}.json", levelIndex, Sanitize(scene.name)));
            // Each array follows the order of grounds, so entry k describes the piece that
            // copyFrom = k clones.
            var notes = new
            {
                info = "Original layout dumped by BoplModKit. Copy to the maps folder, set enabled=true, and edit.",
                platformNames = grounds.Select(g => g.gameObject.name).ToArray(),
                platformTypes = grounds.Select(g => g.platformType.ToString()).ToArray(),
                resizable = grounds.Select(g => g.GetComponent<ResizablePlatform>() != null).ToArray(),
                levelType = gsh.levelType.ToString(),
            };
            string json = JsonConvert.SerializeObject(m, Formatting.Indented);
            string info = JsonConvert.SerializeObject(notes, Formatting.Indented);
            File.WriteAllText(path, json);
            // The notes go next to the map as level_03_Level_3.info.txt for that example.
            File.WriteAllText(Path.ChangeExtension(path, ".info.txt"), info);
            Plugin.Log.LogInfo(string.Format("Dumped level {0} ({1}, {2} platforms) to {3}",
                levelIndex, scene.name, grounds.Length, path));
        }


        // Render properties of a platform, for checking that a moved or re-shaped copy
        // renders like the original.
        internal static void LogRenderInfo(string label, GameObject go)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(string.Format("[render:{0}] {1} active={2} layer={3} scale={4} z={5:F2}",
                    label, go.name, go.activeInHierarchy, go.layer, go.transform.localScale, go.transform.position.z));
                // Inactive children are included. Shader float properties are logged only when the
                // material has them, and any exception becomes a warning.
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    sb.Append(string.Format("\n    {0} on '{1}' enabled={2} sortLayer={3} order={4}",
                        r.GetType().Name, r.gameObject.name, r.enabled, r.sortingLayerName, r.sortingOrder));
                    SpriteRenderer sr = r as SpriteRenderer;
                    if (sr != null && sr.sprite != null)
                    {
                        sb.Append(string.Format(" sprite={0} tex={1}x{2} rect={3}x{4} ppu={5} color={6}",
                            sr.sprite.name, sr.sprite.texture.width, sr.sprite.texture.height,
                            sr.sprite.rect.width, sr.sprite.rect.height, sr.sprite.pixelsPerUnit, sr.color));
                    }
                    Material mat = r.sharedMaterial;
                    if (mat != null)
                    {
                        sb.Append(" shader=" + mat.shader.name);
                        string[] props = { "_Scale", "_BevelRadius", "_RHeight", "_RWidth" };
                        foreach (string p in props)
                            if (mat.HasProperty(p)) sb.Append(string.Format(" {0}={1:F3}", p, mat.GetFloat(p)));
                    }
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("render info failed: " + e.Message);
            }
        }

        private static string Sanitize(string s)
        {
            // Every character that is not a letter or digit becomes an underscore: "Level 3"
            // becomes "Level_3".
            return new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }
    }
}
