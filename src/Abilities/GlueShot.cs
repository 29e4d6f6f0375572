/*
 * Turns a marked gun into a glue gun whose beam sticks instead of scaling. GlueGunMarker tags the
 * prefab, and the ApplyScaleChange prefix takes over for tagged guns: a hit on a player's ability
 * or slime body applies a long Goo status, and any other hit goes to GooManager, which anchors a
 * green splat to the struck surface. GooManager keeps one shared list of patches, capped in size,
 * and IsTouching tests a circle against it while pruning patches whose anchor is gone. Goo is
 * cleared when its holder enters an ability named in the config or dies, and a separate Awake
 * postfix tints the glue beam green.
 */
using BoplFixedMath;
using BoplModKit.Status;
using HarmonyLib;
using UnityEngine;

namespace BoplModKit.Abilities
{
    /// <summary>
    /// Marks a gun prefab as a glue gun (attached when we build the prefab).
    /// </summary>
    public class GlueGunMarker : MonoBehaviour
    {
        internal static void BuildFromShrinkRay(GameObject prefab, GameObject basePrefab)
        {
            prefab.AddComponent<GlueGunMarker>();
        }

        internal static bool IsGlueGun(Component c)
        {
            // GetComponentInParent checks the component's own object and then its ancestors, so a
            // child component of the tagged prefab is recognised too; a null component gives
            // false.
            return c != null && c.GetComponentInParent<GlueGunMarker>() != null;
        }
    }

    /// <summary>
    /// When a glue gun hits a player: no size change, just a long Goo status.
    /// When it hits the world: a sticky patch that stays put, drawn as a green splat.
    /// </summary>
    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.ApplyScaleChange))]
    internal static class ShootScaleChange_ApplyScaleChange_Glue
    {
        private static bool Prefix(ShootScaleChange __instance, RaycastInformation hit, Vec2 firepoint, Vec2 direction)
        {
            // Returning true lets the original ApplyScaleChange run, so guns without the marker
            // behave normally.
            if (!GlueGunMarker.IsGlueGun(__instance)) return true;
            // Hits on the Water layer also fall through to the normal scaling code.
            if (hit.layer == LayerMask.NameToLayer("Water")) return true;

            // finish the base beam animation, then stop (no scaling)
            __instance.spawnRayCastEffect(firepoint, direction, (float)hit.nearDist, true, false);
            FixTransform ft = hit.pp.fixTrans;
            // From here on, returning false skips the original method; a missing or destroyed
            // target leaves just the beam effect drawn.
            if (ft == null || ft.IsDestroyed) return false;

            Ability ab = ft.GetComponent<Ability>();
            SlimeController sc = ft.GetComponent<SlimeController>();
            // The owner id comes from an Ability component first, then a SlimeController; -1 means
            // the object belongs to no player and is treated as world.
            int pid = ab != null ? ab.GetPlayerId() : sc != null ? sc.GetPlayerId() : -1;
            if (pid >= 0)
            {
                // A shielded player gets no Goo, but the sound still plays and scaling is still
                // skipped.
                if (!StatusEffects.Has(pid, Effect.Shield))
                {
                    // 0 (or less) in the config = stuck until cleansed
                    float secs = Plugin.GlueOnPlayerSeconds.Value;
                    // A config value of 3 gives 3 seconds of Goo; 0 or -2 gives 100000 seconds.
                    StatusEffects.Apply(pid, Effect.Goo, (Fix)(secs > 0f ? secs : 100000f));
                }
                AudioManager.Get().Play("swallow");
                return false; // player hit: no size change
            }
            // world hit: stick a puddle to the surface
            GooManager.Add(ft, hit.nearPos, direction);
            AudioManager.Get().Play("plantObjectOnPlatform");
            return false;
        }
    }

    /// <summary>
    /// Entering one of the listed abilities, or dying, cleanses the goo.
    /// Which abilities count is read from the config by prefab name.
    /// </summary>
    [HarmonyPatch]
    internal static class GlueCleansePatches
    {
        private static bool IsCleanser(GameObject go)
        {
            if (go == null) return false;
            // Instances carry "(Clone)" after the prefab name, so stripping it lets an instance
            // named "Foo(Clone)" match the entry "foo", since the comparison ignores case.
            string n = go.name.Replace("(Clone)", "").Trim();
            // The config is a comma-separated list; blank entries, such as those from "a,,b" or a
            // trailing comma, fail the length check and never match.
            foreach (string entry in Plugin.GlueCleansedBy.Value.Split(','))
            {
                string e = entry.Trim();
                if (e.Length > 0 && string.Equals(n, e, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static void Cleanse(int playerId, string why)
        {
            // Players without Goo are left alone, which also keeps the log free of empty cleanses.
            if (!StatusEffects.Has(playerId, Effect.Goo)) return;
            StatusEffects.Clear(playerId, Effect.Goo);
            Plugin.Log.LogInfo($"Goo removed from player {playerId} ({why}).");
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Ability), nameof(Ability.EnterAbility))]
        private static void AbilityEnter(Ability __instance, PlayerInfo playerInfo)
        {
            if (IsCleanser(__instance.gameObject)) Cleanse(playerInfo.playerId, __instance.gameObject.name);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(InstantAbility), nameof(InstantAbility.EnterAbility))]
        private static void InstantEnter(InstantAbility __instance, PlayerInfo playerInfo)
        {
            if (IsCleanser(__instance.gameObject)) Cleanse(playerInfo.playerId, __instance.gameObject.name);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerCollision), nameof(PlayerCollision.killPlayer))]
        private static void Killed(PlayerCollision __instance, bool __result)
        {
            // Only a kill that went through cleanses; a shielded player's blocked killPlayer
            // reports false.
            if (__result) Cleanse(__instance.GetPlayerId(), "died");
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Kill))]
        private static void PlayerKilled(Player __instance)
        {
            // This path cleanses without checking a result; if both kill hooks run for one death,
            // the Has check in Cleanse turns the second into a no-op.
            Cleanse(__instance.Id, "died");
        }
    }

    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.Awake))]
    internal static class ShootScaleChange_Awake_Glue
    {
        private static void Postfix(ShootScaleChange __instance)
        {
            if (!GlueGunMarker.IsGlueGun(__instance)) return;
            Traverse t = Traverse.Create(__instance);
            foreach (string f in new[] { "rayParticle", "rayParticleChild", "hitParticle" })
            {
                ParticleSystem ps = t.Field(f).GetValue<ParticleSystem>();
                if (ps == null) continue;
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.95f, 0.2f), new Color(0.75f, 1f, 0.4f));
            }
        }
    }

    /// <summary>
    /// Goo stuck to the world: a splat that follows its surface. The fixed point is an offset in
    /// the anchor's local frame.
    /// </summary>
    internal static class GooManager
    {
        /// <summary>
        /// One stuck splat: the surface it sits on, its point in that surface's frame, and the
        /// sprite object drawn for it.
        /// </summary>
        private sealed class Patch
        {
            public FixTransform anchor;
            public Vec2 local;          // point in the anchor's local space
            public GameObject visual;
        }
        /// <summary>
        /// Shared by every glue gun and player; entries are appended, so index 0 is always the
        /// oldest.
        /// </summary>
        private static readonly System.Collections.Generic.List<Patch> Patches = new System.Collections.Generic.List<Patch>();
        private static Sprite splat;

        public static void Clear()
        {
            foreach (Patch p in Patches)
                if (p.visual != null) Object.Destroy(p.visual);
            Patches.Clear();
        }

        public static void Add(FixTransform anchor, Vec2 worldPos, Vec2 shotDirection)
        {
            StickyRoundedRectangle sticky = anchor.GetComponent<StickyRoundedRectangle>();
            // On a sticky platform the hit point is moved onto the platform's closest surface
            // point, so the splat sits on its edge.
            if (sticky != null) worldPos = sticky.GetClosestPoint(worldPos);
            Vec2 right = anchor.right;
            // Multiplying by the conjugate of the anchor's right vector undoes the anchor's
            // rotation; for an anchor turned 90 degrees (right = (0,1)), a world offset of (0,2)
            // becomes local (2,0), and IsTouching applies right again to go back.
            Vec2 local = Vec2.ComplexMul(new Vec2(right.x, -right.y), worldPos - anchor.position);
            Patch p = new Patch { anchor = anchor, local = local, visual = MakeVisual(anchor, worldPos, shotDirection) };
            Patches.Add(p);
            // The cap is at least 1; with a cap of 3, adding a fourth patch destroys the oldest
            // one's visual and removes it.
            int max = Mathf.Max(1, Plugin.GlueMaxSplats.Value);
            while (Patches.Count > max)
            {
                if (Patches[0].visual != null) Object.Destroy(Patches[0].visual);
                Patches.RemoveAt(0);
            }
        }

        /// <summary>Does any patch's attachment point overlap this circle (a player's)?</summary>
        public static bool IsTouching(Vec2 pos, Fix radius)
        {
            // The hit distance is the player's radius plus the configured splat radius.
            Fix r = radius + (Fix)Plugin.GlueSplatRadius.Value;
            // Walking backwards lets RemoveAt(i) drop patches whose anchor is gone without
            // skipping the next entry, so this query also mutates the list.
            for (int i = Patches.Count - 1; i >= 0; i--)
            {
                Patch p = Patches[i];
                if (p.anchor == null || p.anchor.IsDestroyed)
                {
                    if (p.visual != null) Object.Destroy(p.visual);
                    Patches.RemoveAt(i);
                    continue;
                }
                // The point is rebuilt from the anchor's current position and rotation, so a patch
                // follows a moving or turning platform.
                Vec2 w = p.anchor.position + Vec2.ComplexMul(p.anchor.right, p.local);
                if (Vec2.Magnitude(pos - w) < r) return true;
            }
            return false;
        }

        private static GameObject MakeVisual(FixTransform anchor, Vec2 worldPos, Vec2 shotDirection)
        {
            // The splat texture is built on first use and then shared by every splat.
            if (splat == null) splat = MakeSplatSprite();
            Vector2 p = worldPos;
            // orient the blob along the surface normal
            Vector2 normal;
            StickyRoundedRectangle sticky = anchor.GetComponent<StickyRoundedRectangle>();
            if (sticky != null)
                normal = ((Vector2)sticky.currentNormal(worldPos)).normalized;
            else
                normal = (p - (Vector2)anchor.position).normalized;
            // A hit at or near the anchor's centre yields almost no normal, so the blob faces back
            // against the shot instead.
            if (normal.sqrMagnitude < 0.01f) normal = -((Vector2)shotDirection).normalized;
            GameObject go = new GameObject("GlueSplat");
            // Parenting with world position kept makes the splat move with its surface without
            // jumping on attach.
            go.transform.SetParent(anchor.transform, true);
            go.transform.position = new Vector3(p.x, p.y, anchor.transform.position.z - 0.05f);
            // The sprite's spine points up while Atan2 measures from +x, hence the -90; a normal
            // of (0,1) gives 90 - 90 = 0, no turn.
            go.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(normal.y, normal.x) * Mathf.Rad2Deg - 90f);
            float d = Plugin.GlueSplatRadius.Value * 2f;
            Vector3 ls = anchor.transform.lossyScale;
            // Dividing by the parent's lossy scale keeps the world size at twice the splat radius;
            // radius 0.5 on a parent scaled 2 gives local 0.5, so 1 world unit, and the 0.001
            // floor avoids dividing by zero.
            go.transform.localScale = new Vector3(d / Mathf.Max(0.001f, ls.x), d / Mathf.Max(0.001f, ls.y), 1f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = splat;
            sr.color = new Color(0.45f, 0.9f, 0.2f, 0.95f);
            SpriteRenderer anchorRenderer = anchor.GetComponent<SpriteRenderer>();
            if (anchorRenderer != null)
            {
                go.layer = anchorRenderer.gameObject.layer;
                sr.sortingLayerID = anchorRenderer.sortingLayerID;
                // Same layer and sorting layer as the surface, two sorting steps above it.
                sr.sortingOrder = anchorRenderer.sortingOrder + 2;
            }
            return go;
        }

        /// <summary>A sludgy blob with small bulges and short fingers, drawn with up = spine,
        /// flat on whatever it is stuck to.</summary>
        private static Sprite MakeSplatSprite()
        {
            // With W pixels per unit the sprite is 1 unit wide and 0.75 high, so the localScale
            // set in MakeVisual sizes it directly.
            const int W = 128, H = 96;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float u = (x - W / 2f) / (W / 2f);       // across
                // y = 0 gives v = -1 and y = H gives about 1.86; the pivot at 0.35 of the height
                // puts v = 0 on the stuck point.
                float v = (y - H * 0.35f) / (H * 0.35f); // along the spine, v=0 at the centre

                // Positive inside the ellipse u² + 1.6v² < 1, which is the main body; the bulges
                // and fingers are merged in by taking the larger value.
                float body = 1f - (u * u + v * v * 1.6f);
                // two small blobs near the top for extra weight
                body = Mathf.Max(body, 1f - ((u + 0.45f) * (u + 0.45f) * 6f + (v - 0.55f) * (v - 0.55f) * 5f));
                body = Mathf.Max(body, 1f - ((u - 0.35f) * (u - 0.35f) * 7f + (v - 0.5f) * (v - 0.5f) * 6f));
                // short fingers reaching down
                float[] fingers = { -0.55f, -0.1f, 0.4f };
                foreach (float fx in fingers)
                {
                    float du = (u - fx) * 9f;
                    float reach = 0.9f + 0.4f * Mathf.Abs(fx);
                    // Fingers exist only below the centre; the extra term fades each one off over
                    // the last 0.25 of its reach.
                    if (v < 0f && v > -reach) body = Mathf.Max(body, 1f - du * du - Mathf.Max(0f, -v - reach + 0.25f) * 8f);
                }
                // A body value of 1/6 or more is fully opaque, giving a thin soft edge instead of
                // a hard cutoff.
                float a = Mathf.Clamp01(body * 6f);
                // Brightness rises toward the top: v = -1 gives 0.4, v = 0 gives 0.75, and from
                // about 0.71 up it is 1.
                float shade = Mathf.Clamp01(0.75f + 0.35f * v);
                // small highlight toward the top, slightly left
                float hl = Mathf.Clamp01(1f - Mathf.Sqrt((u + 0.25f) * (u + 0.25f) * 8f + (v - 0.45f) * (v - 0.45f) * 14f));
                Color c = new Color(shade, shade, shade, a);
                // The texture is greyscale; the green comes from the SpriteRenderer colour, which
                // multiplies it.
                c = Color.Lerp(c, new Color(1f, 1f, 1f, a), hl * 0.8f); // lighten = tints toward pale green
                tex.SetPixel(x, y, c);
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.35f), W);
        }
    }

}
