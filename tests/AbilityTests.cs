/*
 * Checks how the mod extends the ability list. It covers the eight built copies appended after the
 * game's entries, their components and cooldowns, and their icons, which are either drawn or
 * loaded from a PNG file. It also covers the scrolling ability grid that appears once the entries
 * outgrow the visible rows. Each test first calls LoadedGame.Ensure so the game and plugin are
 * loaded, then runs frames through Engine and reads results from the sprite list, from the grid's
 * private entry array through Harmony's Traverse, and from the audio log. Tests that change shared
 * state (SteamManager.instance, the registry's private flag, config values, added players) restore
 * it in finally blocks. The helpers turn a grid into a row string, find the scroll bar children
 * and build a small PNG in memory.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BoplFixedMath;
using BoplModKit.Abilities;
using BoplModKit.Stubs;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplModKit.Tests
{
    public class AbilityTests
    {
        /// <summary>
        /// Expected names, in order, of the entries the registry appends after the game's own. Its
        /// Length also restores AbilityRegistry.AddedCount after the test that resets it.
        /// </summary>
        private static readonly string[] Added = { "Rocket Hop", "Bubble", "Freeze Ray", "Super Speed", "Baseball Bat", "Glue Gun", "Disarm Ray", "Splitter" };

        [Fact]
        public void AddAbilities_AppendsTheEightBuiltCopiesOnce_LeavingTheBasePrefabs()
        {
            LoadedGame.Ensure();
            NamedSpriteList list = LoadedGame.Abilities;
            SteamManager shared = SteamManager.instance;
            // Waking a second SteamManager runs the add step again on the already extended list.
            // The shared instance is then put back and the extra object destroyed, so the name
            // check below shows that a second run appends nothing.
            SteamManager again = GameContent.WakeSteamManager(list);
            SteamManager.instance = shared;
            Object.DestroyImmediate(again.gameObject);

            // The 7 game entries, then the 8 added ones once, in the list the CPU picks from too.
            Assert.Equal(Added, list.sprites.Skip(7).Select(s => s.name));
            // The restored shared manager holds this exact list object, not a copy.
            Assert.Same(list, SteamManager.instance.abilityIcons);

            // The copy carries RocketHop and no Dash, while the Dash prefab still has its Dash.
            // This shows the copy was changed and the base was left alone. The copy's cooldown is
            // the config float converted to Fix.
            GameObject hop = Prefab(list, "Rocket Hop");
            Assert.NotNull(hop.GetComponent<RocketHop>());
            Assert.Null(hop.GetComponent<Dash>());
            Assert.NotNull(hop.GetComponent<PlayerBody>());
            Assert.Equal((Fix)Plugin.RocketHopCooldown.Value, hop.GetComponent<Ability>().Cooldown);
            Assert.NotNull(Prefab(list, "Dash").GetComponent<Dash>());

            // Each instant copy gets its own effect component and loses Invisibility, and its
            // InstantAbility cooldown comes from its own config entry. The Invisibility prefab
            // checked afterwards keeps its component.
            foreach ((string name, Type effect, float cooldown) in new[] {
                ("Bubble", typeof(ShortShield), Plugin.ShieldCooldown.Value),
                ("Super Speed", typeof(SuperSpeed), Plugin.SpeedCooldown.Value),
                ("Baseball Bat", typeof(BaseballBat), Plugin.BatCooldown.Value) })
            {
                GameObject copy = Prefab(list, name);
                Assert.NotNull(copy.GetComponent(effect));
                Assert.Null(copy.GetComponent<Invisibility>());
                Assert.Equal((Fix)cooldown, copy.GetComponent<InstantAbility>().GetCoolDown());
            }
            Assert.NotNull(Prefab(list, "Invisibility").GetComponent<Invisibility>());

            // markers and rays are parallel arrays, so index i pairs a ray name with its marker
            // type.
            Type[] markers = { typeof(FreezeRayMarker), typeof(GlueGunMarker), typeof(DisarmRayMarker), typeof(SplitterMarker) };
            string[] rays = { "Freeze Ray", "Glue Gun", "Disarm Ray", "Splitter" };
            for (int i = 0; i < rays.Length; i++)
            {
                Assert.NotNull(Prefab(list, rays[i]).GetComponent(markers[i]));
                Assert.NotNull(Prefab(list, rays[i]).GetComponent<ShootScaleChange>());
                // The base "Shrink ray" prefab must carry none of the four markers, so each marker
                // lives only on its copy.
                Assert.Null(Prefab(list, "Shrink ray").GetComponent(markers[i]));
            }

            // No icon files: drawn at the game icons' 128 px with radius 1.3 x the measured median
            // of 40, so opaque 50 px from the centre and clear at 56.
            Texture2D drawn = list.sprites[7].sprite.texture;
            // Index 7 is Rocket Hop, the first added entry. Pixel 63 is taken as the centre of the
            // 128 px width. The offsets 50 and 56 fall on either side of the 1.3 x 40 = 52 px
            // radius.
            Assert.Equal(GameContent.IconSize, drawn.width);
            Assert.True(drawn.GetPixel(63 + 50, 63).a > 0.5f);
            Assert.Equal(0f, drawn.GetPixel(63 + 56, 63).a);
        }

        [Fact]
        public void AddAbilities_LeavesOutDisabledAndMissingBase_TakesIconFromFile()
        {
            LoadedGame.Ensure();
            // Traverse reaches the registry's private static "registered" flag. Clearing it lets
            // the add step run again on a freshly built list.
            Traverse registered = Traverse.Create(typeof(AbilityRegistry)).Field("registered");
            SteamManager shared = SteamManager.instance;
            bool speedEnabled = Plugin.SpeedEnabled.Value;
            string png = Path.Combine(LoadedGame.PluginDir, "icons", "bubble.png");
            Directory.CreateDirectory(Path.GetDirectoryName(png));
            // An 8 px icon of opaque (255, 0, 255) named for Bubble, so that entry is loaded from
            // disk instead of being drawn.
            File.WriteAllBytes(png, Png(8, 255, 0, 255));
            NamedSpriteList list = GameContent.BuildAbilityList();
            // Removing "Shrink ray" leaves the four ray copies without a base, which makes them
            // log errors and be skipped.
            list.sprites.RemoveAll(s => s.name == "Shrink ray");
            registered.SetValue(false);
            AbilityRegistry.AddedCount = 0;
            // Disabling Super Speed must drop it from the additions.
            Plugin.SpeedEnabled.Value = false;
            try
            {
                // Waking a manager runs the add step on this fresh list. The object is destroyed
                // at once, but the list keeps what was appended.
                Object.DestroyImmediate(GameContent.WakeSteamManager(list).gameObject);

                // One game entry was removed, so six game entries come first. Only three of the
                // eight are appended: Super Speed is disabled and the four rays have no base.
                Assert.Equal(new[] { "Rocket Hop", "Bubble", "Baseball Bat" }, list.sprites.Skip(6).Select(s => s.name));
                Assert.Equal(3, AbilityRegistry.AddedCount);
                foreach (string ray in new[] { "Freeze Ray", "Glue Gun", "Disarm Ray", "Splitter" })
                    Assert.Contains(PluginLoader.Log, l => l.StartsWith("[Error") && l.Contains("'" + ray + "': base ability 'Shrink ray' not found"));

                // Index 7 is now Bubble, which comes right after Rocket Hop at index 6. Its
                // texture keeps the file's 8 px width and colour, while Rocket Hop is still drawn
                // at IconSize.
                Texture2D fromFile = list.sprites[7].sprite.texture;
                Assert.Equal(8, fromFile.width);
                Assert.Equal(new Color(1f, 0f, 1f, 1f), fromFile.GetPixel(3, 3));
                Assert.Equal(GameContent.IconSize, list.sprites[6].sprite.texture.width);
            }
            finally
            {
                Plugin.SpeedEnabled.Value = speedEnabled;
                registered.SetValue(true);
                // The shared list still holds all eight additions, so the count is set back to
                // match it.
                AbilityRegistry.AddedCount = Added.Length;
                SteamManager.instance = shared;
                File.Delete(png);
                // The fresh list's prefab objects are destroyed so they do not stay in the scene
                // for later tests.
                foreach (NamedSprite s in list.sprites)
                    if (s.associatedGameObject != null) Object.DestroyImmediate(s.associatedGameObject);
            }
        }

        [Fact]
        public void ScrollGrid_ShowsTheOriginalRows_WheelScrollsOneRow_BarPlaced()
        {
            LoadedGame.Ensure();
            Engine.AddInputDevices();
            // Keyboard-and-mouse is set because the wheel only scrolls for such players, as the
            // next test checks.
            Player player = new Player(7, 1) { UsesKeyboardAndMouse = true };
            PlayerHandler.Get().PlayerList().Add(player);
            // A grid of 4 columns for this player. The helper Shown splits its rows using
            // grid.columns.
            AbilityGrid grid = GameContent.AddAbilityGrid(4, player);
            try
            {
                // 7 game abilities filled 2 rows of 4; the 15 now take 4, of which 2 show.
                Engine.Frame();
                // 15 entries in 4 columns fill rows of 4, 4, 4 and 3, and only the first two are
                // scaled up.
                Assert.Equal("1111 1111 0000 000", Shown(grid));
                RectTransform track = Child(grid, "ScrollTrack"), thumb = Child(grid, "ScrollThumb");
                // The thumb is half the track because 2 of the 4 rows are visible, and it starts
                // flush with the track's top.
                Assert.Equal(track.sizeDelta.y / 2f, thumb.sizeDelta.y, 3);
                Assert.Equal(Top(track), Top(thumb), 3);
                // After one row of scrolling, entry 4 (the first of row 1) must sit where entry 0
                // was.
                float firstRowY = Entries(grid)[0].rectTrans.anchoredPosition.y;

                // The navigate sound count before scrolling; each real one-row move adds exactly
                // one.
                int sounds = Navigates();
                Scroll(-1f);
                Assert.Equal("0000 1111 1111 000", Shown(grid));
                Assert.Equal(firstRowY, Entries(grid)[4].rectTrans.anchoredPosition.y, 3);
                Assert.Equal(sounds + 1, Navigates());
                // One of the two rows the view can travel: the thumb moves half its free length.
                Assert.Equal(Top(track) - (track.sizeDelta.y - thumb.sizeDelta.y) / 2f, Top(thumb), 3);
            }
            finally
            {
                PlayerHandler.Get().PlayerList().Remove(player);
                Object.DestroyImmediate(grid.gameObject);
            }
        }

        [Fact]
        public void ScrollGrid_WheelOnlyForKeyboardAndMouse_ClampedAndSilentAtEnds_FollowsSelection_HidesRing()
        {
            LoadedGame.Ensure();
            Engine.AddInputDevices();
            // Not keyboard-and-mouse, so the wheel press below must leave the view unchanged.
            Player player = new Player(7, 1) { UsesKeyboardAndMouse = false };
            PlayerHandler.Get().PlayerList().Add(player);
            AbilityGrid grid = GameContent.AddAbilityGrid(4, player);
            int sounds = Navigates();
            try
            {
                Engine.Frame();
                Scroll(-1f);
                Assert.Equal("1111 1111 0000 000", Shown(grid));

                // Two presses down select entry 8 in hidden row 2, which scrolls into view.
                for (int i = 0; i < 4; i++)
                {
                    // The tenth flag is pressed on frames 0 and 2 and released on 1 and 3, giving
                    // two separate presses. Each press moves down one row of 4, so 0 becomes 4 and
                    // then 8.
                    player.ForceSetInputProfile(false, false, false, false, false, false, 0, false, false, i % 2 == 0, false);
                    Engine.Frame();
                }
                Assert.Equal(8, grid.SelectedIcon);
                Assert.Equal("0000 1111 1111 000", Shown(grid));
                Assert.Equal(Vector3.one, grid.selectionCircle.localScale);
                Assert.Equal(Entries(grid)[8].rectTrans.anchoredPosition, grid.selectionCircle.anchoredPosition);
                // Neither the presses nor the scroll they caused added a navigateMenu sound.
                Assert.Equal(sounds, Navigates());

                player.UsesKeyboardAndMouse = true;
                Scroll(-1f);
                Scroll(-1f);
                // From rows 1-2 the first wheel step reaches rows 2-3, the last possible view. The
                // second step is clamped and makes no sound, so the count rises by one.
                Assert.Equal("0000 0000 1111 111", Shown(grid));
                Assert.Equal(sounds + 1, Navigates());

                // Back up past the top: row 2 with the selection leaves the view and its ring hides.
                Scroll(1f);
                Scroll(1f);
                Scroll(1f);
                Assert.Equal("1111 1111 0000 000", Shown(grid));
                Assert.Equal(Vector3.zero, grid.selectionCircle.localScale);
                // Of the three steps up from rows 2-3, two move the view (to rows 1-2, then 0-1)
                // and the third is clamped silently. Together with the earlier step this makes
                // sounds + 3.
                Assert.Equal(sounds + 3, Navigates());
            }
            finally
            {
                PlayerHandler.Get().PlayerList().Remove(player);
                Object.DestroyImmediate(grid.gameObject);
            }
        }

        [Fact]
        public void ScrollGrid_NotAddedWhenEverythingFits()
        {
            LoadedGame.Ensure();
            // With 16 columns all 15 entries fit in one row, so no scroller or track is created
            // and Shown prints a single group.
            AbilityGrid grid = GameContent.AddAbilityGrid(16);
            try
            {
                Engine.Frame();
                Assert.Null(grid.GetComponent<AbilityGridScroller>());
                Assert.Null(Child(grid, "ScrollTrack"));
                Assert.Equal("111111111111111", Shown(grid));
            }
            finally { Object.DestroyImmediate(grid.gameObject); }
        }

        private static GameObject Prefab(NamedSpriteList list, string name)
        {
            // Resolves a name through the list's IndexOf and returns the prefab object stored with
            // that sprite.
            return list.sprites[list.IndexOf(name)].associatedGameObject;
        }

        private static AbilityGridEntry[] Entries(AbilityGrid grid)
        {
            // Reads the grid's private "grid" array through Traverse; entries are in row-major
            // order.
            return Traverse.Create(grid).Field("grid").GetValue<AbilityGridEntry[]>();
        }

        /// <summary>1 for each shown entry, 0 for each scaled to zero, rows apart.</summary>
        private static string Shown(AbilityGrid grid)
        {
            AbilityGridEntry[] entries = Entries(grid);
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < entries.Length; i++)
            {
                // A space goes before every index that starts a new row. With 15 entries and 4
                // columns this gives "1111 1111 1111 111".
                if (i > 0 && i % grid.columns == 0) s.Append(' ');
                s.Append(entries[i].rectTrans.localScale.x > 0f ? '1' : '0');
            }
            return s.ToString();
        }

        private static RectTransform Child(AbilityGrid grid, string name)
        {
            // Looks only at direct children and returns null when none has the name, which the
            // no-scroller test relies on.
            for (int i = 0; i < grid.transform.childCount; i++)
                if (grid.transform.GetChild(i).name == name) return (RectTransform)grid.transform.GetChild(i);
            return null;
        }

        private static float Top(RectTransform bar)
        {
            // Treats anchoredPosition.y as the bar's middle and adds half its height. Comparing
            // the tops of track and thumb places the thumb along the track.
            return bar.anchoredPosition.y + bar.sizeDelta.y / 2f;
        }

        private static void Scroll(float y)
        {
            // Queues a wheel delta for the next frame, then runs that frame. In these tests -1
            // scrolls one row down and +1 one row up.
            Engine.ScrollThisFrame(y);
            Engine.Frame();
        }

        private static int Navigates()
        {
            // Counts every "navigateMenu" entry played so far. Tests compare counts taken before
            // and after an action.
            return AudioManager.Get().Played.Count(s => s == "navigateMenu");
        }

        /// <summary>A size x size PNG of one opaque colour.</summary>
        private static byte[] Png(int size, byte r, byte g, byte b)
        {
            // Each PNG scanline is one filter byte, left at 0 for no filtering, followed by size x
            // 4 RGBA bytes. For size 8 that is 8 rows of 33 bytes, 264 bytes in all.
            byte[] raw = new byte[size * (1 + size * 4)];
            for (int i = 0; i < raw.Length; i++)
            {
                // x is the byte's position within the row, minus one for the filter byte. x % 4
                // then picks R, G, B or A, and alpha is always 255.
                int x = i % (1 + size * 4) - 1;
                if (x >= 0) raw[i] = x % 4 == 0 ? r : x % 4 == 1 ? g : x % 4 == 2 ? b : (byte)255;
            }
            MemoryStream idat = new MemoryStream();
            // leaveOpen is true so disposing the zlib stream flushes it without closing idat,
            // which is read afterwards.
            using (ZLibStream z = new ZLibStream(idat, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            byte[] ihdr = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(ihdr, size);
            BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), size);
            // IHDR holds big-endian width and height, then bit depth 8 and colour type 6 (RGBA).
            // The compression, filter and interlace bytes stay 0.
            ihdr[8] = 8;
            ihdr[9] = 6;
            MemoryStream png = new MemoryStream();
            // The standard PNG file signature comes first, then the IHDR, IDAT and IEND chunks in
            // the order PNG requires.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            // The CRC covers the chunk type and data but not the length, so both are concatenated
            // here.
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                // A bitwise CRC-32 using the reflected polynomial, starting from all ones and
                // complemented when written. 0u - (crc & 1u) is all ones when the low bit is set
                // and zero otherwise, which selects the polynomial without a branch.
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
            }
            byte[] word = new byte[4];
            // The length field counts only the data, not the 4 type bytes.
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            png.Write(word);
            png.Write(body);
            BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
            png.Write(word);
        }
    }
}
