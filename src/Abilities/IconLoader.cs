/*
 * Builds ability icon sprites. Load first tries an image file from the icons folder, and otherwise
 * draws a badge with a glyph at the size of the reference sprite. It then scales pixels-per-unit
 * and the pivot so the new sprite appears at the same size and anchor as the reference.
 * MeasureStandardRadius reads the game's own icons once, through a render texture, and stores the
 * median artwork radius in StandardRadius. DrawMatchingIcon uses that radius so drawn badges match
 * the game's artwork, but only when the measurement was done before the icon was drawn.
 * DrawDefaultIcon colours each pixel from its normalized distance to the centre and, through
 * GlyphDistance and Seg, to the glyph's strokes.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BoplModKit.Abilities
{
    /// <summary>
    /// Loads ability icons from the plugin's icons folder, or draws one that matches
    /// the size and look of the game's own icons.
    /// </summary>
    internal static class IconLoader
    {
        /// <summary>
        /// A value of zero means not measured yet, and it is set at most once.
        /// </summary>
        internal static float StandardRadius;

        public static Sprite Load(string file, Sprite reference, string label, IconStyle style)
        {
            Texture2D texture = null;
            // A null file name skips the disk and goes straight to drawing.
            string path = file == null ? null : Path.Combine(Plugin.PluginDir, "icons", file);
            if (path != null && File.Exists(path))
            {
                // LoadImage resizes this 2x2 placeholder to the image; if decoding fails, the
                // texture is dropped and an icon is drawn instead.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                    texture = null;
            }

            if (texture == null)
            {
                // Without a style, the icon uses a yellow-orange chevron.
                IconStyle fallback = style ?? new IconStyle(new Color(1f, 0.85f, 0.35f), new Color(1f, 0.55f, 0.15f), Glyph.Chevron);
                texture = DrawMatchingIcon(reference, fallback, label);
            }

            texture.filterMode = FilterMode.Bilinear;

            // Same on-screen size and pivot as the reference icon.
            float pixelsPerUnit = reference != null
                ? reference.pixelsPerUnit * (texture.width / Mathf.Max(1f, reference.rect.width))
                : 100f;
            // The pivot is converted from pixels into the 0 to 1 fractions that Sprite.Create
            // expects.
            Vector2 pivot = reference != null
                ? new Vector2(reference.pivot.x / reference.rect.width, reference.pivot.y / reference.rect.height)
                : new Vector2(0.5f, 0.5f);

            // Example: a reference 128 pixels wide at 100 pixels per unit and a 256-pixel texture
            // give 200 pixels per unit, which is the same size on screen.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), pivot, pixelsPerUnit);
            sprite.name = label;
            return sprite;
        }

        private static Texture2D DrawMatchingIcon(Sprite reference, IconStyle style, string label)
        {
            // These defaults are used only when there is no reference sprite.
            int width = 128;
            int height = 128;
            float centerX = 63.5f;
            float centerY = 63.5f;
            float radius = 58.88f;

            if (reference != null)
            {
                // Each side is at least 8 pixels, so the radius cap below stays positive.
                width = Mathf.Max(8, Mathf.RoundToInt(reference.rect.width));
                height = Mathf.Max(8, Mathf.RoundToInt(reference.rect.height));
                // The centre lies between the middle pixel centres, so the badge is symmetric in
                // both even and odd sizes.
                centerX = (width - 1) / 2f;
                centerY = (height - 1) / 2f;
                int smaller = Mathf.Min(width, height);
                // Example: a StandardRadius of 40 wants 52, and in a 128-pixel icon the cap is 60,
                // so the radius is 52; before measuring, it would be 128 × 0.45 = 57.6.
                float wanted = StandardRadius > 0f ? StandardRadius * 1.3f : smaller * 0.45f;
                radius = Mathf.Min(wanted, smaller / 2f - 4f);
                Plugin.Log.LogInfo($"Icon for '{label}': {width}x{height}, circle radius {radius:F0}px.");
            }

            return DrawDefaultIcon(width, height, centerX, centerY, radius, style);
        }

        /// <summary>Median radius of the artwork in the game's ability icons, measured once.</summary>
        internal static void MeasureStandardRadius(List<NamedSprite> sprites)
        {
            // Later calls do nothing once a radius is stored.
            if (StandardRadius > 0f) return;

            List<float> radii = new List<float>();
            foreach (NamedSprite named in sprites)
            {
                // Sprites without an associated game object are left out of the measurement.
                if (named.sprite == null || named.associatedGameObject == null) continue;
                Rect bounds;
                if (TryMeasureOpaqueBounds(named.sprite, out bounds))
                    radii.Add(Mathf.Max(bounds.width, bounds.height) / 2f);
            }

            // If no icon could be measured, StandardRadius stays 0, so a later call tries again.
            if (radii.Count == 0) return;

            radii.Sort();
            // With an even count this takes the upper middle value: for four radii it takes index
            // 2.
            StandardRadius = radii[radii.Count / 2];
            Plugin.Log.LogInfo($"Game ability icons: median artwork radius {StandardRadius:F0}px over {radii.Count} icons.");
        }

        // Sprite textures are usually not readable, so copy through a render texture.
        private static bool TryMeasureOpaqueBounds(Sprite sprite, out Rect bounds)
        {
            bounds = default(Rect);
            // The active render texture is saved so the finally block can restore it.
            RenderTexture previous = RenderTexture.active;
            RenderTexture renderTexture = null;
            Texture2D readback = null;
            try
            {
                Texture2D source = sprite.texture;
                Rect area = sprite.textureRect;
                int width = Mathf.RoundToInt(area.width);
                int height = Mathf.RoundToInt(area.height);

                // The whole texture is copied, then only the sprite's rectangle is read back,
                // because the sprite may be one part of a larger texture.
                renderTexture = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, renderTexture);
                RenderTexture.active = renderTexture;

                readback = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // ReadPixels reads from RenderTexture.active, which is why that was set just
                // before.
                readback.ReadPixels(new Rect(area.x, area.y, width, height), 0, 0);
                readback.Apply();

                int minX = width;
                int minY = height;
                int maxX = -1;
                int maxY = -1;
                Color32[] pixels = readback.GetPixels32();
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // A pixel counts as artwork only when its alpha is at least 128.
                        if (pixels[y * width + x].a < 128) continue;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }

                // A fully transparent sprite gives no bounds.
                if (maxX < 0) return false;

                // One is added to each maximum so the rectangle includes the last opaque pixel.
                bounds = Rect.MinMaxRect(minX, minY, maxX + 1, maxY + 1);
                // Bounds of 4 pixels or less are treated as not measurable.
                return bounds.width > 4f && bounds.height > 4f;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not measure icon: " + ex.Message);
                return false;
            }
            finally
            {
                // Restoring and releasing here runs even after an exception, so no temporary
                // texture is left behind.
                RenderTexture.active = previous;
                if (renderTexture != null) RenderTexture.ReleaseTemporary(renderTexture);
                if (readback != null) Object.Destroy(readback);
            }
        }

        private static Texture2D DrawDefaultIcon(int w, int h, float cx, float cy, float r, IconStyle style)
        {
            Texture2D texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color outline = new Color(0.08f, 0.14f, 0.3f, 1f);
            Color background = new Color(style.Fill.r, style.Fill.g, style.Fill.b, 0.35f);
            // One pixel expressed in units of the radius, used to soften each edge over about one
            // pixel.
            float edge = 1f / Mathf.Max(1f, r);
            Color[] pixels = new Color[w * h];

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float dx = (x - cx) / r;
                    float dy = (y - cy) / r;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    // Round badge with a dark rim, anti-aliased at the edge.
                    Color pixel = new Color(0f, 0f, 0f, 0f);
                    // The badge reaches 1.03 radii; the dark rim runs from 0.91 outwards.
                    if (dist <= 1.03f)
                    {
                        pixel = dist >= 0.91f ? outline : background;
                        // Example: with r = 50 the edge is 0.02, so a pixel at 1.03 gets half
                        // alpha and one at 1.02 gets full alpha.
                        pixel.a *= Mathf.Clamp01((1.03f - dist) / edge + 0.5f);
                    }

                    // The Ring style draws a shaded orb instead of a stroked glyph.
                    if (style.Glyph == Glyph.Ring)
                    {
                        // Shaded orb with a highlight in the upper left.
                        if (dist <= 0.87f)
                        {
                            // The shade rises with distance, so the centre is pale and the edge
                            // takes the ring colour.
                            float shade = Mathf.Clamp01(dist / 0.82f);
                            Color orb = Color.Lerp(new Color(0.85f, 0.97f, 1f, 1f), style.Ring, Mathf.Pow(shade, 2.2f));
                            Color inner = dist > 0.79f ? outline : orb;
                            float hx = dx + 0.24f;
                            float hy = dy - 0.26f;
                            // The highlight is an ellipse centred at (-0.24, 0.26), which is upper
                            // left because texture rows count upwards.
                            float highlight = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx * 1.8f + hy * hy * 4f) / 0.22f);
                            inner = Color.Lerp(inner, Color.white, highlight);
                            // Coverage fades in over about one pixel inside 0.87, so the orb's
                            // edge is smooth.
                            float cover = Mathf.Clamp01((0.87f - dist) / edge + 0.5f);
                            pixel = Color.Lerp(pixel, inner, cover);
                            pixel.a = Mathf.Max(pixel.a, cover);
                        }
                    }
                    else
                    {
                        // Glyph stroke: fill core, ring band, dark outline.
                        float glyphDist = GlyphDistance(style.Glyph, dx / 0.9f, dy / 0.9f) * 0.9f;
                        // Strokes are 0.189 wide on each side, with fill out to 0.054, the ring
                        // colour out to 0.126 and outline beyond; dividing the point by 0.9 and
                        // multiplying the result by 0.9 draws the glyph at 0.9 size while keeping
                        // distances in badge units.
                        float cover = Mathf.Clamp01((0.189f - glyphDist) / edge + 0.5f);
                        if (cover > 0f)
                        {
                            Color ink = glyphDist <= 0.053999998f ? style.Fill : glyphDist <= 0.126f ? style.Ring : outline;
                            pixel = Color.Lerp(pixel, ink, cover);
                            pixel.a = Mathf.Max(pixel.a, cover);
                        }
                    }

                    // Pixels are stored row by row, starting from the bottom row, which is the
                    // order SetPixels expects.
                    pixels[y * w + x] = pixel;
                }
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        // Distance from (x, y) to the glyph's strokes, in unit-circle coordinates.
        private static float GlyphDistance(Glyph glyph, float x, float y)
        {
            // Each case returns the distance to the nearest stroke, so it is zero on a stroke and
            // grows away from it.
            switch (glyph)
            {
                case Glyph.Chevron:
                    return Min(Seg(x, y, -0.55f, 0.05f, 0f, 0.6f), Seg(x, y, 0f, 0.6f, 0.55f, 0.05f), Seg(x, y, 0f, 0.55f, 0f, -0.7f));

                case Glyph.Ring:
                    return Mathf.Abs(Mathf.Sqrt(x * x + y * y) - 0.7f);

                case Glyph.Snowflake:
                {
                    float best = float.MaxValue;
                    // Three diameters 60 degrees apart make six arms, with the first one vertical.
                    for (int arm = 0; arm < 3; arm++)
                    {
                        float angle = arm * Mathf.PI / 3f + Mathf.PI / 2f;
                        float ax = Mathf.Cos(angle) * 0.8f;
                        float ay = Mathf.Sin(angle) * 0.8f;
                        best = Mathf.Min(best, Seg(x, y, -ax, -ay, ax, ay));

                        for (int side = -1; side <= 1; side += 2)
                        {
                            float bx = ax * 0.55f * side;
                            float by = ay * 0.55f * side;
                            float left = angle + 0.6f;
                            float right = angle - 0.6f;
                            // The negative length at the lower end turns those branches round, so
                            // the branches on both halves point away from the centre.
                            float length = 0.28f * side;
                            best = Mathf.Min(best, Seg(x, y, bx, by, bx + Mathf.Cos(left) * length, by + Mathf.Sin(left) * length));
                            best = Mathf.Min(best, Seg(x, y, bx, by, bx + Mathf.Cos(right) * length, by + Mathf.Sin(right) * length));
                        }
                    }
                    return best;
                }

                case Glyph.Bat:
                {
                    float handle = Seg(x, y, -0.62f, -0.62f, -0.12f, -0.12f);
                    // Subtracting 0.1 makes the barrel a thicker capsule than the handle, and
                    // values inside it are held at 0.
                    float barrel = Mathf.Max(0f, Seg(x, y, -0.1f, -0.1f, 0.5f, 0.5f) - 0.1f);
                    return Mathf.Min(handle, barrel);
                }

                case Glyph.Goo:
                {
                    // The blob is an ellipse centred slightly above the middle; the three vertical
                    // drips hang below it.
                    float blob = Mathf.Max(0f, Mathf.Sqrt(x * x + (y - 0.12f) * (y - 0.12f) * 1.3f) - 0.36f);
                    float drips = Min(Seg(x, y, -0.3f, 0f, -0.3f, -0.48f), Seg(x, y, 0.05f, 0f, 0.05f, -0.62f), Seg(x, y, 0.32f, 0f, 0.32f, -0.4f));
                    return Mathf.Min(blob, drips);
                }

                case Glyph.Ban:
                    return Mathf.Min(Mathf.Abs(Mathf.Sqrt(x * x + y * y) - 0.6f), Seg(x, y, -0.42f, 0.42f, 0.42f, -0.42f));

                case Glyph.Split:
                {
                    float big = Mathf.Max(0f, Mathf.Sqrt(x * x + (y - 0.32f) * (y - 0.32f)) - 0.2f);
                    float leftDot = Mathf.Max(0f, Mathf.Sqrt((x + 0.45f) * (x + 0.45f) + (y + 0.35f) * (y + 0.35f)) - 0.1f);
                    float middleDot = Mathf.Max(0f, Mathf.Sqrt(x * x + (y + 0.45f) * (y + 0.45f)) - 0.1f);
                    float rightDot = Mathf.Max(0f, Mathf.Sqrt((x - 0.45f) * (x - 0.45f) + (y + 0.35f) * (y + 0.35f)) - 0.1f);
                    return Mathf.Min(Mathf.Min(big, leftDot), Mathf.Min(middleDot, rightDot));
                }

                case Glyph.DoubleChevron:
                    return Min(
                        Seg(x, y, -0.7f, 0.55f, -0.15f, 0f),
                        Seg(x, y, -0.15f, 0f, -0.7f, -0.55f),
                        Mathf.Min(Seg(x, y, 0.05f, 0.55f, 0.6f, 0f), Seg(x, y, 0.6f, 0f, 0.05f, -0.55f)));

                default:
                    // An unknown glyph never comes near the cutoff, so only the badge is drawn.
                    return float.MaxValue;
            }
        }

        private static float Min(float a, float b, float c)
        {
            return Mathf.Min(a, Mathf.Min(b, c));
        }

        // Distance from point p to segment a-b.
        private static float Seg(float px, float py, float ax, float ay, float bx, float by)
        {
            float segX = bx - ax;
            float segY = by - ay;
            float relX = px - ax;
            float relY = py - ay;
            // t is the projection of p onto the segment, kept within 0 to 1; the 1e-06 floor
            // avoids dividing by zero when a and b are the same point. Example: p (0.5, 1) with a
            // (0, 0) and b (1, 0) gives t = 0.5 and a distance of 1.
            float t = Mathf.Clamp01((relX * segX + relY * segY) / Mathf.Max(1e-06f, segX * segX + segY * segY));
            float offX = relX - segX * t;
            float offY = relY - segY * t;
            return Mathf.Sqrt(offX * offX + offY * offY);
        }
    }
}
