/*
 * Draws status-effect overlays around each player every frame, using SpriteRenderers that live as
 * children of one hidden object kept across scene loads. Ensure creates that object once, and
 * Awake builds the procedural sprites. LateUpdate first hides every renderer. It then updates each
 * player's smoothed velocity and, for living players, calls the Draw methods. Each Draw method
 * asks StatusEffects for the time left on its effect and, while that time is positive, gets a
 * reused renderer from Get. Get places that renderer in the player body's layer, sorting order and
 * depth, which FindSlime looks up from a cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplModKit.Status
{
    // Overlay effects drawn around player sprites using sprite renderers.
    internal class StatusVisuals : MonoBehaviour
    {
        /// <summary>
        /// Side in pixels of the square bubble and disc textures; Finish uses the longer side as
        /// pixels-per-unit, so each of these sprites is one world unit across.
        /// </summary>
        const int TexSize = 256;
        const int SpeedLineCount = 4;
        /// <summary>
        /// Single live instance; Ensure checks it and OnDestroy clears it.
        /// </summary>
        static StatusVisuals instance;

        /// <summary>
        /// Renderer pool keyed by effect name plus player id, and plus slot or line index where one
        /// player needs several, e.g. "speed3_2".
        /// </summary>
        readonly Dictionary<string, SpriteRenderer> renderers = new Dictionary<string, SpriteRenderer>();
        /// <summary>
        /// Player id to SlimeController cache, refilled by FindSlime's periodic scene scan.
        /// </summary>
        readonly Dictionary<int, SlimeController> slimes = new Dictionary<int, SlimeController>();
        /// <summary>
        /// Position from the previous frame and exponentially smoothed velocity, per player id;
        /// only TrackVelocity writes them.
        /// </summary>
        readonly Dictionary<int, Vector2> lastPos = new Dictionary<int, Vector2>();
        readonly Dictionary<int, Vector2> velocity = new Dictionary<int, Vector2>();

        /// <summary>
        /// Built in Awake; the cross and bat sprites below are built on first use instead.
        /// </summary>
        Sprite bubble, disc, streak, flame;
        Sprite cross, bat;
        /// <summary>
        /// Unscaled time before which FindSlime will not scan the scene again.
        /// </summary>
        float nextSlimeScan;
        /// <summary>
        /// Each flag makes its log message appear only once per instance.
        /// </summary>
        bool loggedRunning, loggedSetup, loggedMissingSlime;

        public static void Create() { Ensure(); }

        /// <summary>
        /// Creates the overlay object only when no instance exists, so repeated calls are harmless;
        /// DontDestroyOnLoad keeps it and its pooled renderers across scene changes.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null) return;
            GameObject go = new GameObject("BoplModKit_StatusVisuals");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<StatusVisuals>();
        }

        /// <summary>
        /// Clearing the static reference lets a later Ensure build a fresh instance.
        /// </summary>
        void OnDestroy() { if (instance == this) instance = null; }

        // Textures are created once, when the component is added.
        void Awake()
        {
            bubble = MakeBubble();
            disc = MakeDisc();
            streak = MakeStreak();
            flame = MakeFlame();
        }

        void LateUpdate()
        {
            if (!loggedRunning)
            {
                loggedRunning = true;
                Plugin.Log.LogInfo("Status overlays running.");
            }

            // Every renderer starts each frame hidden, and only the Draw calls below re-enable the
            // ones whose effect is still active; an effect that ends simply stops being drawn, and
            // its renderer stays pooled.
            foreach (KeyValuePair<string, SpriteRenderer> kv in renderers)
                if (kv.Value != null) kv.Value.enabled = false;

            PlayerHandler handler = PlayerHandler.Get();
            var players = handler != null ? handler.PlayerList() : null;
            if (players == null) return;
            // Floored so TrackVelocity never divides by zero when the frame time is 0.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            foreach (Player p in players)
            {
                if (p == null) continue;
                Vector2 pos = (Vector2)p.Position;
                // Tracked before the alive check so the stored position keeps following dead
                // players too.
                TrackVelocity(p.Id, pos, dt);
                if (!p.IsAlive) continue;

                // Floor of 0.1 keeps every overlay visible even for a zero or tiny player scale.
                float scale = Mathf.Max(0.1f, (float)p.Scale);
                DrawFreeze(p, pos, scale);
                DrawBubble(p, pos, scale);
                DrawSpeedLines(p, pos, scale);
                DrawFlame(p, pos, scale);
                DrawGoo(p, pos, scale);
                DrawBat(p, pos, scale);
                DrawDisarmed(p);
            }
        }

        // Ability slots disabled by Disarm show the no-entry sign where their
        // icon was: grey icon plus a red cross on top.
        void DrawDisarmed(Player p)
        {
            SlimeController slime = FindSlime(p.Id);
            if (slime == null || slime.AbilityReadyIndicators == null) return;
            for (int i = 0; i < slime.AbilityReadyIndicators.Length; i++)
            {
                AbilityReadyIndicator ind = slime.AbilityReadyIndicators[i];
                if (ind == null || !ind.gameObject.activeInHierarchy) continue;
                if (!BoplModKit.Abilities.Disarm.IsDisabled(p.Id, i)) continue;
                SpriteRenderer icon = ind.GetSpriteRen();
                if (icon == null) continue;

                // The icon is greyed each frame while its slot stays disabled.
                icon.color = new Color(0.35f, 0.35f, 0.35f, 0.7f);
                if (cross == null) cross = MakeCross();
                // Order offset 0 here does not matter, because the lines below override the layer
                // and sorting from the icon rather than the body, and draw the cross one step
                // above the icon.
                SpriteRenderer sr = Get("disarm" + p.Id + "_" + i, cross, p.Id, 0);
                sr.gameObject.layer = icon.gameObject.layer;
                sr.sortingLayerID = icon.sortingLayerID;
                sr.sortingOrder = icon.sortingOrder + 1;
                Bounds b = icon.bounds;
                sr.transform.position = new Vector3(b.center.x, b.center.y, icon.transform.position.z - 0.01f);
                sr.transform.rotation = Quaternion.identity;
                // The cross sprite is one unit across (pixels-per-unit equals its size), so this
                // scale makes it 80% of the icon's larger side.
                float size = Mathf.Max(b.size.x, b.size.y) * 0.8f;
                sr.transform.localScale = new Vector3(size, size, 1f);
                sr.color = Color.white;
                sr.enabled = true;
            }
        }

        static Sprite MakeCross()
        {
            const int n = 64;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float c = (n - 1) / 2f;
            Color red = new Color(0.95f, 0.15f, 0.15f);
            Color outline = new Color(0.3f, 0.02f, 0.02f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // u and v map the pixel grid to -1..1 with the centre at 0.
                    float u = (x - c) / c, v = (y - c) / c;
                    // Distance to the nearer of the two diagonal bars; the
                    // square bound limits their length.
                    float bar = Mathf.Min(Mathf.Abs(u - v), Mathf.Abs(u + v)) / 1.414f;
                    float inArea = (Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) < 0.85f ? 1f : 0f);
                    // Opaque while bar is at most 0.145, fading to transparent at 0.17; red fills
                    // bar below 0.1 and the dark outline covers the band from there out.
                    float alpha = inArea * Mathf.Clamp01((0.17f - bar) * 40f);
                    Color col = bar < 0.1f ? red : outline;
                    col.a = alpha;
                    tex.SetPixel(x, y, col);
                }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
        }

        void DrawGoo(Player p, Vector2 pos, float scale)
        {
            if (StatusEffects.Remaining(p.Id, Effect.Goo) <= 0f) return;
            SpriteRenderer sr = Get("goo" + p.Id, disc, p.Id, 5);
            // Size oscillates by 5% at 9 radians per second.
            float pulse = 1f + 0.05f * Mathf.Sin(Time.time * 9f);
            Place(sr, pos, 1.9f * scale * pulse, 0f);
            sr.color = new Color(0.45f, 0.9f, 0.2f, 0.55f);
        }

        // The bat sweeps from 80 degrees on one side of the aim to 80 degrees
        // on the other, easing out, mirrored when aiming left.
        void DrawBat(Player p, Vector2 pos, float scale)
        {
            float remaining = StatusEffects.Remaining(p.Id, Effect.BatSwing);
            if (remaining <= 0f) return;

            if (bat == null) bat = MakeBat();

            Vector2 dir;
            // With no recorded swing direction, the bat aims right.
            if (!BoplModKit.Abilities.BaseballBat.SwingDirection.TryGetValue(p.Id, out dir))
                dir = Vector2.right;

            // Progress is 0 while 0.3 s or more remain and reaches 1 at expiry; the squared term
            // eases out, e.g. 0.15 s left gives progress 0.5, eased 0.75, sweep Lerp(80, -80,
            // 0.75) = -40 degrees.
            float progress = Mathf.Clamp01(1f - remaining / 0.3f);
            float sweep = Mathf.Lerp(80f, -80f, 1f - (1f - progress) * (1f - progress));
            // Multiplying the sweep by -1 for leftward aims mirrors the arc, so the swing turns
            // the same way relative to the aim on both sides.
            float side = dir.x >= 0f ? 1f : -1f;
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + sweep * side;

            SpriteRenderer sr = Get("bat" + p.Id, bat, p.Id, 9);
            sr.transform.position = new Vector3(pos.x, pos.y, sr.transform.position.z);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            float len = Plugin.BatReach.Value * scale * 1.3f;
            // The bat sprite is 1 unit long and 0.25 tall, so it ends up len long and about
            // 0.34·len thick; the pivot near the hilt keeps the handle at the player while the
            // barrel swings.
            sr.transform.localScale = new Vector3(len, len * 1.35f, 1f);
            sr.color = Color.white;
            sr.enabled = true;
        }

        // Point at the player's right (aim frame +x), hilt at the left.
        static Sprite MakeBat()
        {
            const int w = 128, h = 32;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color barrel = new Color(0.86f, 0.62f, 0.33f);      // barrel mid
            Color barrelShade = new Color(0.6f, 0.38f, 0.17f);  // barrel low light
            Color grip = new Color(0.15f, 0.15f, 0.2f);         // grip
            Color rim = new Color(0.25f, 0.13f, 0.05f);         // rim
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float t = x / (float)(w - 1);               // 0 hilt -> 1 tip
                    // Half-width shape: thin grip, widening barrel, rounded tip.
                    float hw = Mathf.Lerp(0.09f, 0.42f, Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(0.25f, 0.85f, t)));
                    // Past t 0.93 the half-width shrinks with a square root, reaching 0 at the
                    // tip.
                    if (t > 0.93f) hw *= Mathf.Sqrt(Mathf.Clamp01((1f - t) / 0.07f));
                    if (t < 0.04f) hw = 0.14f;                  // knob widens at the very end
                    // dy is the pixel's distance from the texture's middle row as a fraction of
                    // half the height, so d > 0 means inside the bat outline.
                    float dy = Mathf.Abs(y - 15.5f) / 16f;
                    float d = hw - dy;
                    if (d < 0f) { tex.SetPixel(x, y, Color.clear); continue; }

                    Color col;
                    if (t < 0.3f) col = grip;                   // hilt
                    else
                    {
                        float light = dy / Mathf.Max(0.01f, hw);    // 0 middle .. 1 edge
                        col = Color.Lerp(barrel, barrelShade, light);
                    }
                    if (d < 0.07f) col = rim;                   // rim
                    // Alpha rises from 0 at the outline to full 0.025 inside it, antialiasing the
                    // edge.
                    col.a = Mathf.Clamp01(d * 40f);             // soft edge
                    tex.SetPixel(x, y, col);
                }
            tex.Apply();
            // Pivot at 8% along the length sits near the hilt.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.08f, 0.5f), w);
        }

        void TrackVelocity(int id, Vector2 pos, float dt)
        {
            Vector2 v;
            // When no earlier position exists, prev keeps its default of zero.
            if (lastPos.TryGetValue(id, out Vector2 prev)) v = (pos - prev) / dt;
            else v = Vector2.zero;
            // A jump of more than 5 units in one frame is treated as a teleport, not as movement,
            // so it adds no velocity.
            if ((pos - prev).sqrMagnitude > 25f) v = Vector2.zero; // teleport/respawn
            Vector2 smoothed;
            // Each frame moves 35% of the way toward the raw velocity, e.g. 0.1 units moved in
            // 0.016 s is 6.25 units/s raw, which from a smoothed 0 gives about 2.19.
            velocity[id] = velocity.TryGetValue(id, out smoothed) ? Vector2.Lerp(smoothed, v, 0.35f) : v;
            lastPos[id] = pos;
        }

        void DrawBubble(Player p, Vector2 pos, float scale)
        {
            float remaining = StatusEffects.Remaining(p.Id, Effect.Shield);
            if (remaining <= 0f) return;
            SpriteRenderer sr = Get("bubble" + p.Id, bubble, p.Id, 8);
            float pulse = 1f + 0.03f * Mathf.Sin(Time.time * 6f);
            // The disc-sized bubble sprite is one unit across, so this scale makes its diameter
            // twice the configured shield radius, with a 3% pulse.
            Place(sr, pos, Plugin.ShieldRadius.Value * 2f * scale * pulse, 0f);
            Color c = new Color(0.55f, 0.9f, 1f, 1f);
            // During the last second, alpha blinks between 0.3 and 1 as a warning that the shield
            // is ending.
            if (remaining < 1f) c.a = 0.3f + 0.7f * Mathf.Abs(Mathf.Sin(Time.time * 16f));
            sr.color = c;
        }

        void DrawFreeze(Player p, Vector2 pos, float scale)
        {
            if (StatusEffects.Remaining(p.Id, Effect.Freeze) <= 0f) return;
            SpriteRenderer sr = Get("freeze" + p.Id, disc, p.Id, 6);
            // Order offset 6 draws the freeze disc above the goo disc (5) and below the bubble
            // (8).
            Place(sr, pos, 2.3f * scale, 0f);
            sr.color = new Color(0.7f, 0.92f, 1f, 0.6f);
        }

        void DrawSpeedLines(Player p, Vector2 pos, float scale)
        {
            if (StatusEffects.Remaining(p.Id, Effect.Speed) <= 0f) return;
            Vector2 v;
            if (!velocity.TryGetValue(p.Id, out v)) v = Vector2.zero;
            float speed = v.magnitude;
            // Below 2 units/s no lines are drawn; intensity grows linearly and saturates at 25
            // units/s.
            if (speed < 2f) return;

            Vector2 dir = v / speed;
            Vector2 side = new Vector2(-dir.y, dir.x);
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            float intensity = Mathf.Clamp01(speed / 25f);

            for (int i = 0; i < SpeedLineCount; i++)
            {
                SpriteRenderer sr = Get("speed" + p.Id + "_" + i, streak, p.Id, -1);
                // Spreads the lines across the direction of travel; with 4 lines the offsets are
                // -1.5, -0.5, 0.5 and 1.5 times 0.38·scale.
                float offset = (i - (SpeedLineCount - 1) / 2f) * 0.38f * scale;
                float wobble = Mathf.Sin(Time.time * 23f + i * 1.7f);
                // Wobble and the odd/even term give the lines different, flickering lengths, and
                // faster movement makes them up to twice as long.
                float length = (1.4f + 0.5f * wobble + 0.4f * (i % 2)) * scale * (0.6f + 0.6f * intensity);
                // Each streak is centred half its length behind a point 0.9·scale behind the
                // player, so its near end starts just behind the body; the rotation points the
                // streak's bright right end toward the player.
                Vector2 behind = pos - dir * (0.9f * scale + length * 0.5f) + side * offset;
                sr.transform.position = new Vector3(behind.x, behind.y, sr.transform.position.z);
                sr.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                sr.transform.localScale = new Vector3(length, 0.12f * scale, 1f);
                sr.color = new Color(1f, 1f, 1f, 0.75f * intensity);
                sr.enabled = true;
            }
        }

        void DrawFlame(Player p, Vector2 pos, float scale)
        {
            if (StatusEffects.Remaining(p.Id, Effect.Hover) <= 0f) return;
            SpriteRenderer sr = Get("flame" + p.Id, flame, p.Id, -1);

            // Two sine terms at unrelated frequencies = breathing flicker.
            float flicker = 1f + 0.18f * Mathf.Sin(Time.time * 40f) + 0.1f * Mathf.Sin(Time.time * 67f + 1.3f);
            float length = 1.6f * scale * flicker;
            float width = 0.9f * scale * (1f + 0.06f * Mathf.Sin(Time.time * 53f));
            // Places the flame's top edge 0.65·scale below the player's centre and lets it hang
            // down by its flickering length.
            Vector2 center = pos + Vector2.down * (0.65f * scale + length * 0.5f);

            sr.transform.position = new Vector3(center.x, center.y, sr.transform.position.z);
            sr.transform.rotation = Quaternion.identity;
            sr.transform.localScale = new Vector3(width, length, 1f);
            sr.color = Color.white;
            sr.enabled = true;
        }

        /// <summary>
        /// Keeps the z already set by MatchPlayerLayers in Get and applies a uniform scale, so size
        /// is the world diameter of a one-unit sprite.
        /// </summary>
        static void Place(SpriteRenderer sr, Vector2 pos, float size, float angle)
        {
            sr.transform.position = new Vector3(pos.x, pos.y, sr.transform.position.z);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            sr.transform.localScale = Vector3.one * size;
            sr.enabled = true;
        }

        // One renderer per key, kept as a child of this component and reused
        // every frame.
        SpriteRenderer Get(string key, Sprite sprite, int playerId, int orderOffset)
        {
            SpriteRenderer sr;
            // A pooled renderer that Unity has destroyed compares equal to null and is rebuilt;
            // the sprite is assigned only on creation, so a key must always be used with the same
            // sprite.
            if (!renderers.TryGetValue(key, out sr) || sr == null)
            {
                GameObject go = new GameObject("Status_" + key);
                // Parented without keeping world position, so each Draw method's world placement
                // fully decides where the overlay appears.
                go.transform.SetParent(transform, false);
                sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = sprite;
                renderers[key] = sr;
            }
            MatchPlayerLayers(playerId, sr, orderOffset);
            return sr;
        }

        void MatchPlayerLayers(int playerId, SpriteRenderer sr, int orderOffset)
        {
            SlimeController slime = FindSlime(playerId);
            SpriteRenderer body = slime != null ? slime.GetPlayerSprite() : null;
            if (body == null)
            {
                // Never hide an effect silently. Put it in the same general
                // world-sprite range as a player while preserving visibility.
                if (!loggedMissingSlime)
                {
                    loggedMissingSlime = true;
                    Plugin.Log.LogWarning("Status overlay: could not find player " + playerId
                        + "'s sprite; drawing with default layers.");
                }
                // The fallback sorting order is fixed at 5000 plus the offset; depth and layer are
                // left as they are.
                sr.sortingOrder = 5000 + orderOffset;
                return;
            }
            sr.gameObject.layer = body.gameObject.layer;
            sr.sortingLayerID = body.sortingLayerID;
            sr.sortingOrder = body.sortingOrder + orderOffset;
            // Draw at the player's depth, nudged by the order offset.
            Vector3 p = sr.transform.position;
            // Positive offsets get a slightly smaller z than the body and negative ones a larger
            // z, matching the sorting-order offset.
            sr.transform.position = new Vector3(p.x, p.y, body.transform.position.z - 0.01f * orderOffset);

            if (!loggedSetup)
            {
                loggedSetup = true;
                Plugin.Log.LogInfo("Status overlays use layer " + LayerMask.LayerToName(sr.gameObject.layer)
                    + ", sorting layer " + sr.sortingLayerName + ", player order " + body.sortingOrder + ".");
            }
        }

        SlimeController FindSlime(int playerId)
        {
            SlimeController s;
            // A cached controller is reused until Unity reports it destroyed.
            if (slimes.TryGetValue(playerId, out s) && s != null && !s.IsDestroyed) return s;

            // Misses are rechecked at most every half second of unscaled time, so a player without
            // a controller costs no scene-wide search on most frames.
            if (Time.unscaledTime < nextSlimeScan) return null;
            nextSlimeScan = Time.unscaledTime + 0.5f;
            slimes.Clear();
            foreach (SlimeController c in Object.FindObjectsOfType<SlimeController>())
                if (c != null && !c.IsDestroyed) slimes[c.GetPlayerId()] = c;
            return slimes.TryGetValue(playerId, out s) ? s : null;
        }

        // ---- Textures -----------------------------------------------------

        static Sprite Finish(Texture2D tex, int w, int h, Vector2 pivot)
        {
            tex.Apply();
            // Pixels-per-unit equals the longer side, so the sprite's longer side is exactly one
            // world unit.
            return Sprite.Create(tex, new Rect(0, 0, w, h), pivot, Mathf.Max(w, h));
        }

        static Sprite MakeBubble()
        {
            Texture2D tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            const float center = (TexSize - 1) / 2f;
            const float radius = TexSize / 2f * 0.96f;
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                {
                    float dx = x - center, dy = y - center;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Gives a one-pixel antialiased edge at the radius and clears everything
                    // outside it.
                    float inside = Mathf.Clamp01(radius - d);
                    float t = d / radius;
                    // Faint interior (0.18) rising sharply near the rim to 0.68, since t^6 stays
                    // small until t nears 1.
                    float alpha = 0.18f + 0.5f * Mathf.Pow(t, 6f);                       // Fresnel-ish rim
                    // Adds a bright ring 8 pixels wide centred 4 pixels inside the edge.
                    alpha = Mathf.Max(alpha, Mathf.Clamp01(1f - Mathf.Abs(d - (radius - 4f)) / 4f)); // bright edge
                    float hx = dx + radius * 0.38f, hy = dy - radius * 0.38f;
                    // Elliptical highlight centred 0.38·radius left of and above the centre,
                    // stretched sideways by the unequal weights.
                    float highlight = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx * 0.6f + hy * hy * 1.6f) / (radius * 0.28f));
                    alpha = Mathf.Max(alpha, highlight * 0.9f);
                    // Pixels are white so that sr.color alone sets the tint.
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(alpha * inside)));
                }
            return Finish(tex, TexSize, TexSize, new Vector2(0.5f, 0.5f));
        }

        static Sprite MakeDisc()
        {
            Texture2D tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            const float center = (TexSize - 1) / 2f;
            const float radius = TexSize / 2f * 0.96f;
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                {
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Flat 85% alpha inside the radius with a one-pixel soft edge; callers tint it
                    // through sr.color.
                    tex.SetPixel(x, y, new Color(1, 1, 1, 0.85f * Mathf.Clamp01(radius - d)));
                }
            return Finish(tex, TexSize, TexSize, new Vector2(0.5f, 0.5f));
        }

        // White streak, brightest toward its right end and fading to the left,
        // soft edges.
        static Sprite MakeStreak()
        {
            const int w = 128, h = 16;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float along = x / (float)(w - 1);                            // 0 left, 1 right
                    float across = Mathf.Abs(y - (h - 1) / 2f) / (h / 2f);       // 0 middle, 1 edge
                    float a = Mathf.Pow(along, 1.5f)
                        * Mathf.Clamp01(1f - across * across)
                        * Mathf.Clamp01((1f - along) * 12f + 0.2f);
                    tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(a)));
                }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), w);
        }

        // Downward flame tongue: wide top, pointed bottom tip, hot white core
        // near the top, orange/deep-orange body, soft falloff on the edges.
        static Sprite MakeFlame()
        {
            const int w = 64, h = 128;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color white = new Color(1.0f, 0.98f, 0.8f);
            Color orange = new Color(1.0f, 0.62f, 0.12f);
            Color deep = new Color(0.95f, 0.22f, 0.08f);
            for (int y = 0; y < h; y++)
            {
                float u = 1f - y / (float)(h - 1);       // 0 top .. 1 bottom (tip)
                // Half-width is 0.5 at the top (the full texture width) and narrows to 0 at the
                // tip; the last factor tapers the lower part further.
                float half = 0.5f * (1f - Mathf.Pow(u, 1.6f)) * (0.75f + 0.25f * (1f - u));
                for (int x = 0; x < w; x++)
                {
                    float across = Mathf.Abs(x - (w - 1) / 2f) / (w / 2f); // 0 center .. 1 edge
                    if (half <= 0f) { tex.SetPixel(x, y, Color.clear); continue; }
                    // across is 1 at the texture edge, so half·2 is the shape's edge in the same
                    // units, and the factor 8 softens it over about an eighth of the width.
                    float inShape = Mathf.Clamp01((half * 2f - across) * 8f);
                    // White core is strongest at the centre line near the top and fades out toward
                    // the tip.
                    float core = Mathf.Clamp01(1f - across / (half * 1.1f)) * (1f - u);
                    Color col = Color.Lerp(Color.Lerp(orange, deep, Mathf.Pow(u, 1.5f)), white, core);
                    // Full alpha down to about 22% of the height from the top, falling to 0.3 at
                    // the tip.
                    col.a = inShape * Mathf.Clamp01(1.2f - u * 0.9f); // fade near the tip
                    tex.SetPixel(x, y, col);
                }
            }
            tex.Apply();
            // Pixels-per-unit equals the height, so the flame sprite is 1 unit tall and 0.5 wide
            // before DrawFlame's scaling.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), h);
        }
    }
}
