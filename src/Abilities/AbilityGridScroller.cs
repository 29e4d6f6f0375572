using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplModKit.Abilities
{
    /// <summary>
    /// When the added abilities no longer fit into the rows the grid originally had, the grid
    /// keeps its column count, shows only the original number of rows and scrolls vertically.
    /// The entries are laid out again every frame. The game's other behaviour (input handling,
    /// highlighting, tooltips) is left untouched.
    /// </summary>
    internal class AbilityGridScroller : MonoBehaviour
    {
        public AbilityGrid grid;
        public Vector2[] basePositions;   // entry anchored position when scrolled to the top
        public float entrySize;
        public int columns, totalRows, visibleRows;
        public int scrollRow;
        public int lastSelected = -1;

        public RectTransform track, thumb;     // scrollbar, built as a sibling of the grid icons
        public float trackTop, trackHeight;    // anchored position (relative to grid panel) of the bar

        // The selection ring's normal scale, used whenever the selected entry is on screen.
        public Vector3 circleScale = Vector3.one;

        // A rounded sprite for the scrollbar, created on first use.
        private static Sprite rounded;

        internal void BuildScrollBar(AbilityGridEntry template, Color color)
        {
            // Unity's bool conversion is also false for a destroyed sprite, so it is recreated
            // then. One sprite is shared by every grid.
            if (!rounded) rounded = MakeRoundedSprite();

            RectTransform src = template.rectTrans;
            const float trackGap = 0.62f;             // distance of the bar from the last column's centre, in icon sizes

            float x = basePositions[columns - 1].x + entrySize * trackGap;
            trackTop = basePositions[0].y + entrySize * 0.42f;
            // The track spans the visible rows less 0.16 icon. With trackTop 0.42 above the first
            // row's centre, 3 rows of size 100 give a height of 284 and a bottom 0.42 below the
            // third row's centre.
            trackHeight = visibleRows * entrySize - entrySize * 0.16f;
            float trackWidth = Mathf.Max(6f, entrySize * 0.12f);

            track = MakeBar("ScrollTrack", src, new Color(color.r * 0.6f, color.g * 0.6f, color.b * 0.6f, 0.55f),
                            x, trackWidth, trackHeight);
            // The pivot is centred, so the anchored position is the middle of the bar, half its
            // height below trackTop.
            track.anchoredPosition = new Vector2(x, trackTop - trackHeight / 2f);
            // The thumb's length is the visible fraction of the rows. Only its size is set here;
            // UpdateScrollBar positions it.
            thumb = MakeBar("ScrollThumb", src, new Color(1f, 1f, 1f, 0.95f), x, trackWidth,
                            trackHeight * visibleRows / totalRows);
        }

        internal void UpdateScrollBar()
        {
            if (thumb == null) return;

            float thumbHeight = trackHeight * visibleRows / totalRows;
            // Max(1, ...) keeps the division defined when every row is visible. scrollRow is then
            // 0 and the thumb stays at the top.
            int maxRow = Mathf.Max(1, totalRows - visibleRows);
            // The thumb travels the track's free length. For example, height 284, thumb 213,
            // maxRow 1 and scrollRow 1 lower it by 71, so its bottom meets the track's.
            float top = trackTop - (trackHeight - thumbHeight) * ((float)scrollRow / maxRow);
            thumb.anchoredPosition = new Vector2(track.anchoredPosition.x, top - thumbHeight / 2f);

            thumb.SetAsLastSibling();   // keep the thumb drawn above the track
        }

        private RectTransform MakeBar(string name, RectTransform like, Color color, float x, float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform r = go.GetComponent<RectTransform>();
            // With worldPositionStays false and the icon's anchors, the bar shares the coordinate
            // space of basePositions.
            r.SetParent(like.parent, false);
            r.anchorMin = like.anchorMin;
            r.anchorMax = like.anchorMax;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(width, height);
            Image img = go.GetComponent<Image>();
            img.sprite = rounded;
            img.type = Image.Type.Sliced;              // stretches cleanly to any track/thumb height while staying rounded
            img.color = color;
            // Keeps the bar from catching pointer events meant for the icons.
            img.raycastTarget = false;
            return r;
        }

        /// <summary>A 32×32 antialiased disc with a 15px slice border, so it stretches into a
        /// bar with rounded ends.</summary>
        private static Sprite MakeRoundedSprite()
        {
            const int s = 32;
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            // The centre 15.5 lies between the two middle pixels, and the radius 15.5 reaches the
            // texture's edge.
            const float c = (s - 1) / 2f, r = (s - 1) / 2f;
            for (int y = 0; y < s; y++) for (int x = 0; x < s; x++)
            {
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // A pixel centre at distance 15.5 gets alpha 0.5, and one at 16 gets 0.
                t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(r - d + 0.5f)));   // antialiased edge
            }
            t.Apply();
            // With 15px borders on every side only the middle 2px stretch.
            return Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                                 new Vector4(15, 15, 15, 15));
        }
    }

    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class AbilityGrid_Awake_Scroll
    {
        /// <summary>
        /// Runs after the game's Awake has filled the grid, and after the registry prefix on the
        /// same method has appended the added abilities.
        /// </summary>
        private static void Postfix(AbilityGrid __instance)
        {
            Traverse tr = Traverse.Create(__instance);
            AbilityGridEntry[] entries = tr.Field("grid").GetValue<AbilityGridEntry[]>();
            RectTransform panel = tr.Field("recTrans").GetValue<RectTransform>();
            int origColumns = __instance.columns;

            int added = AbilityRegistry.AddedCount;
            // Without a scroller component the Update patch does nothing, so these early returns
            // leave the grid as the game laid it out.
            if (entries == null || panel == null || origColumns <= 0 || added <= 0) return;

            // How many rows the original (unmodded) ability list filled the panel with...
            int baseRows = Mathf.CeilToInt((entries.Length - added) / (float)origColumns);
            // Example: 20 entries with 8 added and 4 columns give baseRows 3 and totalRows 5.
            int totalRows = Mathf.CeilToInt(entries.Length / (float)origColumns);
            if (totalRows <= baseRows) return;      // everything fits, no scrolling needed

            // ...and size the entries so that the original number of rows fills the panel.
            float w = panel.rect.width, h = panel.rect.height;
            // Each of the origColumns × baseRows cells gets an equal share of the panel's area,
            // using 90% of its height. For example, a 400×300 panel with 4 columns and 3 rows
            // gives sqrt(400·270/12) ≈ 94.9.
            float size = Mathf.Sqrt(w * (h * 0.9f) / (origColumns * baseRows));
            tr.Field("entrySize").SetValue(size);

            const float gridOffsetY = -122.0f;
            Vector2 ownOffset = new Vector2(126.0f, gridOffsetY);

            Vector2[] baseAll = new Vector2[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                int row = i / origColumns, col = i % origColumns;
                // Row-major from the top-left: column 0 at -w/2, row 0 at +h/2, each later row one
                // size lower.
                baseAll[i] = ownOffset + new Vector2(col * size - w / 2f, -row * size + h / 2f);
            }

            // The component that lays the grid out again every frame.
            AbilityGridScroller scroller = __instance.gameObject.AddComponent<AbilityGridScroller>();
            scroller.grid = __instance;
            scroller.basePositions = baseAll;
            scroller.entrySize = size;
            scroller.columns = origColumns;
            scroller.totalRows = totalRows;
            scroller.visibleRows = baseRows;

            // The selection ring, hidden by the scroller while its entry is scrolled out of view.
            if (__instance.selectionCircle != null) scroller.circleScale = __instance.selectionCircle.localScale;

            // The scrollbar, in a column to the right of the icon grid.
            Color barColor = __instance.borderImage != null ? __instance.borderImage.color : new Color(0.1f, 0.3f, 0.6f);
            // entries is non-empty here, since totalRows exceeds baseRows.
            scroller.BuildScrollBar(entries[0], barColor);

            // Default layout now, so the grid doesn't pop as it opens.
            AbilityGrid_Update_Scroll.Layout(scroller, entries);

            Plugin.Log.LogInfo($"Ability grid: {entries.Length} abilities, {totalRows} rows, showing {baseRows} at a time.");
        }
    }

    [HarmonyPatch(typeof(AbilityGrid), "Update")]
    internal static class AbilityGrid_Update_Scroll
    {
        private static void Postfix(AbilityGrid __instance)
        {
            AbilityGridScroller s = __instance.GetComponent<AbilityGridScroller>();
            if (s == null) return;

            Traverse tr = Traverse.Create(__instance);
            AbilityGridEntry[] entries = tr.Field("grid").GetValue<AbilityGridEntry[]>();
            if (entries == null) return;

            int maxRow = Mathf.Max(0, s.totalRows - s.visibleRows);

            // --- scrolling -------------------------------------------------------------------
            // The scroll wheel (keyboard/mouse players only), clamped so the view never leaves
            // the grid's ends.
            if (tr.Field("usesKeyboardAndMouse").GetValue<bool>() && Mouse.current != null)
            {
                float d = Mouse.current.scroll.ReadValue().y;
                if (Mathf.Abs(d) > 0.01f)
                {
                    int before = s.scrollRow;
                    // One row per wheel event whatever its magnitude. Scrolling down (negative y)
                    // moves to later rows.
                    s.scrollRow = Mathf.Clamp(s.scrollRow + (d < 0 ? 1 : -1), 0, maxRow);
                    // Plays only when the view moved, so scrolling against an end is silent.
                    if (s.scrollRow != before) AudioManager.Get().Play("navigateMenu");
                }
            }
            // ...plus keeping the selection on screen: when it moves onto a different row,
            // bring that row into view.
            int sel = __instance.SelectedIcon;
            // Runs only when the selection changes, so the wheel can scroll the selected entry out
            // of view without it being pulled back on the next frame.
            if (sel != s.lastSelected)
            {
                s.lastSelected = sel;
                int row = sel / s.columns;
                if (row < s.scrollRow) s.scrollRow = row;
                if (row >= s.scrollRow + s.visibleRows) s.scrollRow = row - s.visibleRows + 1;
            }
            // Clamps after both the wheel and the selection have moved the view.
            s.scrollRow = Mathf.Clamp(s.scrollRow, 0, maxRow);

            Layout(s, entries);

            if (sel >= 0 && sel < entries.Length && __instance.selectionCircle != null)
            {
                int row = sel / s.columns;
                bool show = row >= s.scrollRow && row < s.scrollRow + s.visibleRows;
                __instance.selectionCircle.anchoredPosition = entries[sel].rectTrans.anchoredPosition;
                // Scaling to zero hides the ring without deactivating it, and circleScale restores
                // it.
                __instance.selectionCircle.localScale = show ? s.circleScale : Vector3.zero;
            }
        }

        // Position each entry by its row-major index, shifted by the scroll offset, hiding the
        // ones that are scrolled out of view.
        internal static void Layout(AbilityGridScroller s, AbilityGridEntry[] entries)
        {
            float shift = s.scrollRow * s.entrySize;   // shifting each entry up by this scrolls everything up, and +ve scrollRow goes down the grid
            for (int i = 0; i < entries.Length && i < s.basePositions.Length; i++)
            {
                AbilityGridEntry e = entries[i];
                if (e == null) continue;
                int row = i / s.columns;
                bool visible = row >= s.scrollRow && row < s.scrollRow + s.visibleRows;
                e.rectTrans.anchoredPosition = s.basePositions[i] + new Vector2(0f, shift);
                // Hidden entries still get shifted positions; only their scale is zeroed here.
                if (!visible) e.rectTrans.localScale = Vector3.zero;
            }
            s.UpdateScrollBar();
        }
    }
}
