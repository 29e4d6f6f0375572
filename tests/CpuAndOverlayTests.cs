/*
 * Checks two runtime features against the loaded game. The first is the status overlays that
 * StatusVisuals draws over players, such as the bubble, freeze, goo, flame, speed lines, bat sweep
 * and disarm crosses. The second is the CPU opponents added from the character select screen.
 * Overlay tests apply effects through StatusEffects, render with Engine.Frame and advance effect
 * time with Updater.Step, then read the SpriteRenderer children named "Status_" plus a key under
 * the StatusVisuals object. CPU tests open the select screen, set the count with C or the Plugin
 * config, start a local match through GameContent and inspect the bots, their input updaters and
 * the input their CpuBrain produces. Every test clears effects, players and config in finally, and
 * Reset goes back through the select screen so bots leave.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoplFixedMath;
using BoplModKit.Cpu;
using BoplModKit.Status;
using BoplModKit.Stubs;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplModKit.Tests
{
    public class CpuAndOverlayTests
    {
        /// <summary>
        /// Converts floats into the fixed-point Vec2 through Unity's Vector2 and its explicit cast.
        /// </summary>
        private static Vec2 V(float x, float y) { return (Vec2)new Vector2(x, y); }

        private static SpriteRenderer Overlay(string key)
        {
            // Uses the first StatusVisuals found, of which only one exists after loading. It
            // searches that object's direct children for "Status_" plus the key and returns null
            // when there is none.
            Transform root = Object.FindObjectsOfType<StatusVisuals>()[0].transform;
            for (int i = 0; i < root.childCount; i++)
                if (root.GetChild(i).name == "Status_" + key) return root.GetChild(i).GetComponent<SpriteRenderer>();
            return null;
        }

        /// <summary>
        /// False both when the overlay does not exist and when its renderer is disabled.
        /// </summary>
        private static bool Shows(string key) { return Overlay(key)?.enabled == true; }

        private static float Angle(SpriteRenderer sr)
        {
            // Rotates the unit x axis by the overlay's rotation; Atan2 then gives its heading in
            // degrees, from -180 to 180.
            Vector3 d = sr.transform.rotation * new Vector3(1f, 0f, 0f);
            return Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        }

        [Fact]
        public void Overlays_DrawALivingPlayersEffects_AtItsPositionAndScale_SortedAroundItsSprite()
        {
            LoadedGame.Ensure();
            // Player id 1 on team 0 at (3, 4) with Dash. The scale of 2 set next doubles the
            // overlays' sizes.
            Player p = GameContent.AddPlayer(1, 0, V(3f, 4f), LoadedGame.Abilities, "Dash");
            try
            {
                p.Scale = (Fix)2;
                // Each effect gets a duration of 5, far more than the test runs.
                foreach (Effect e in new[] { Effect.Shield, Effect.Freeze, Effect.Hover, Effect.Goo })
                    StatusEffects.Apply(1, e, (Fix)5);
                // Half a second lets the overlay's slime lookup (at most twice a second) find the player.
                Engine.Frame(0.5f);

                SpriteRenderer body = p.slime.GetPlayerSprite();
                // Sort orders are offsets from the player's body sprite: the bubble 8 above,
                // freeze 6, goo 5 and the flame 1 below. All stay on the body's sorting layer.
                foreach ((string key, int order) in new[] { ("bubble1", 8), ("freeze1", 6), ("goo1", 5), ("flame1", -1) })
                {
                    SpriteRenderer sr = Overlay(key);
                    Assert.True(Shows(key), key);
                    Assert.Equal(body.sortingOrder + order, sr.sortingOrder);
                    Assert.Equal(body.sortingLayerID, sr.sortingLayerID);
                }
                Vector3 at = Overlay("bubble1").transform.position;
                Assert.Equal(3f, at.x, 3);
                Assert.Equal(4f, at.y, 3);
                // Radius 2.5 at scale 2: 10 across, pulsing by 3%.
                Assert.InRange(Overlay("bubble1").transform.localScale.x, 9.6f, 10.4f);
                // Freeze is 4.6 across at scale 2, which is 2.3 per unit of scale and has no
                // pulse.
                Assert.Equal(4.6f, Overlay("freeze1").transform.localScale.x, 3);
                // The flame sits below the body: its y is under 4 - 1.3 = 2.7.
                Assert.True(Overlay("flame1").transform.position.y < 4f - 1.3f);
                // Speed and bat were not applied, so their overlays stay hidden.
                Assert.False(Shows("speed1_0") || Shows("bat1"));
            }
            finally
            {
                StatusEffects.ClearAll();
                GameContent.RemovePlayer(p);
            }
        }

        [Fact]
        public void Overlays_SpeedLinesOnlyWhileMoving_BatSweeps_DisarmedSlotCrossed_BubbleFlashes_NothingExpiredOrDead()
        {
            LoadedGame.Ensure();
            // Player 1 gets two abilities so the disarm checks can tell slot 0 from slot 1. Player
            // 2 is an enemy on team 1.
            Player p = GameContent.AddPlayer(1, 0, V(0f, 0f), LoadedGame.Abilities, "Dash", "Invisibility");
            Player q = GameContent.AddPlayer(2, 1, V(5f, 0f), LoadedGame.Abilities, "Dash");
            // Moving this FixTransform directly is how the test makes the player move for the
            // speed-line check.
            FixTransform ft = p.slime.GetComponent<FixTransform>();
            try
            {
                StatusEffects.Apply(1, Effect.Speed, (Fix)5);
                StatusEffects.Apply(2, Effect.Freeze, (Fix)5);
                Engine.Frame(0.5f);
                Engine.Frame();
                // Speed is active, but the player has not moved, so no lines are shown.
                Assert.False(Shows("speed1_0"));
                // 0.5 units a frame is 30 units a second to the right.
                for (int i = 1; i <= 5; i++)
                {
                    ft.position = V(0.5f * i, 0f);
                    Engine.Frame();
                }
                Assert.True(Shows("speed1_0") && Shows("speed1_3"));
                Assert.True(Overlay("speed1_0").transform.position.x < 2.5f);
                StatusEffects.Clear(1, Effect.Speed);
                ft.position = V(3f, 0f);
                Engine.Frame();
                // Clearing Speed hides the lines even though the player moved again that frame.
                Assert.False(Shows("speed1_0"));

                // The swing direction is kept per player id and must be removed in finally.
                BoplModKit.Abilities.BaseballBat.SwingDirection[1] = Vector2.right;
                StatusEffects.Apply(1, Effect.BatSwing, (Fix)0.3f);
                Engine.Frame();
                Assert.Equal(80f, Angle(Overlay("bat1")), 1);
                Updater.Step((Fix)0.15f);
                Engine.Frame();
                // Stepping 0.15, half of the 0.3 swing, turns the bat from 80 to -40 degrees.
                Assert.Equal(-40f, Angle(Overlay("bat1")), 1);

                // Disarm on player 1 dims the first slot's ready icon to red 0.35. The cross is
                // drawn one sort order above it at the icon's bounds centre, and the second slot
                // keeps full colour with no cross.
                BoplModKit.Abilities.Disarm.TakeOne(1, 1);
                Engine.Frame();
                SpriteRenderer icon = p.slime.AbilityReadyIndicators[0].GetSpriteRen();
                SpriteRenderer cross = Overlay("disarm1_0");
                Assert.True(cross.enabled);
                Assert.Equal(0.35f, icon.color.r, 3);
                Assert.Equal(icon.sortingOrder + 1, cross.sortingOrder);
                Assert.Equal(icon.bounds.center.x, cross.transform.position.x, 3);
                Assert.Equal(icon.bounds.center.y, cross.transform.position.y, 3);
                Assert.Equal(1f, p.slime.AbilityReadyIndicators[1].GetSpriteRen().color.r);
                Assert.False(Shows("disarm1_1"));

                StatusEffects.Apply(1, Effect.Shield, (Fix)1.5f);
                Engine.Frame();
                Assert.Equal(1f, Overlay("bubble1").color.a);
                // Stepping 0.6 of the shield's 1.5 leaves 0.9. Over the next six frames the
                // bubble's alpha changes and dips below 0.95 at least once.
                Updater.Step((Fix)0.6f);
                List<float> alphas = new List<float>();
                for (int i = 0; i < 6; i++)
                {
                    Engine.Frame();
                    alphas.Add(Overlay("bubble1").color.a);
                }
                Assert.Contains(alphas, a => a < 0.95f);
                Assert.True(alphas.Distinct().Count() > 1);

                Assert.True(Shows("freeze2"));
                q.Kill();
                // A step of 1 ends the shield's remaining 0.9, and the bat swing's time is already
                // used up. Freeze on player 2 still has time left of its 5 after the 1.75 stepped,
                // so it is hidden only because player 2 is dead.
                Updater.Step((Fix)1);
                Engine.Frame();
                Assert.False(Shows("bubble1") || Shows("bat1") || Shows("freeze2"));
            }
            finally
            {
                StatusEffects.ClearAll();
                // Disarm state and swing directions are static per player id, so they are cleared
                // for later tests.
                BoplModKit.Abilities.Disarm.Clear();
                BoplModKit.Abilities.BaseballBat.SwingDirection.Remove(1);
                GameContent.RemovePlayer(p);
                GameContent.RemovePlayer(q);
            }
        }

        // ---- CPU opponents ----

        /// <summary>The select screen, started, with the CPU overlay's lookup (twice a second) done.</summary>
        private static CharacterSelectHandler OpenSelect()
        {
            // Input devices must exist before the select screen, so the C key press can be read.
            Engine.AddInputDevices();
            CharacterSelectHandler select = GameContent.OpenCharacterSelect();
            Engine.Frame(0.5f);
            return select;
        }

        /// <summary>
        /// Queues a C key press for one frame and runs that frame, so the overlay sees the press
        /// once.
        /// </summary>
        private static void PressC() { Engine.PressCThisFrame(); Engine.Frame(); }

        private static bool StartMatch(CharacterSelectHandler select)
        {
            // Without this flag the start request fails, as the select-screen test shows.
            // StartLocalMatch returns whether the match started.
            CharacterSelectHandler.startButtonAvailable = true;
            return GameContent.StartLocalMatch(select);
        }

        private static InputUpdater UpdaterOf(int id)
        {
            // Finds the updater by its name, "InputUpdater" plus the player id. Single throws when
            // there is none or more than one.
            return Object.FindObjectsOfType<InputUpdater>().Single(u => u.name == "InputUpdater" + id);
        }

        /// <summary>Back to the select screen (bots leave, the match ends), which is then closed; config restored.</summary>
        private static void Reset(params Player[] humans)
        {
            // Opening the select screen is what removes the bots, so Reset opens it and then
            // destroys it.
            Object.DestroyImmediate(OpenSelect().gameObject);
            CharacterSelectHandler.startButtonAvailable = false;
            GameLobby.isOnlineGame = false;
            foreach (Player h in humans) GameContent.RemovePlayer(h);
            // Bots a failed test left behind (they have no slime).
            PlayerHandler.Get().PlayerList().RemoveAll(p => p.slime == null);
            // Back to the config defaults these tests assume: no bots, not fighting, random
            // abilities.
            Plugin.CpuCount.Value = 0;
            Plugin.CpuFights.Value = false;
            Plugin.CpuAbilities.Value = "random";
        }

        [Fact]
        public void Cpu_CAddsABot_ThatJoinsTheLocalMatchDrivenByItsBrain_AndLeavesWithTheNextSelectScreen()
        {
            LoadedGame.Ensure();
            Player human = GameContent.AddPlayer(1, 0, V(0f, 0f), LoadedGame.Abilities, "Dash");
            try
            {
                CharacterSelectHandler select = OpenSelect();
                PressC();
                // One press from off adds one bot, and the new count is saved to the config file
                // at once.
                Assert.Equal(1, Plugin.CpuCount.Value);
                Assert.Contains("Count = 1", File.ReadAllText(LoadedGame.ConfigPath));
                // While CPU.Fights is off, the label marks the bots as standing still.
                Assert.Contains("CPU opponents: 1 (standing still)   (press C)", Engine.GuiBoxes);

                Assert.True(StartMatch(select));
                // The bot takes the next id, 2, and team 1, the first team the human on team 0
                // leaves free. It also takes colour material 1.
                Player bot = PlayerHandler.Get().GetPlayer(2);
                Assert.Equal(1, bot.Team);
                Assert.Same(GameContent.PlayerMaterials[1], bot.Color);
                Assert.Equal(2, UpdaterOf(2).GetComponent<CpuBrain>().playerId);
                // The bot's updater gets a CpuBrain for id 2 and has its PlayerInput disabled,
                // while the human's updater keeps device input and has no brain.
                Assert.False(UpdaterOf(2).GetComponent<PlayerInput>().enabled);
                Assert.Null(UpdaterOf(1).GetComponent<CpuBrain>());
                Assert.True(UpdaterOf(1).GetComponent<PlayerInput>().enabled);

                // CPU.Fights is false: the bot's input stays released.
                for (int i = 0; i < 60; i++)
                {
                    Engine.Frame();
                    Assert.Equal(Vec2.zero, bot.InputVector());
                    Assert.False(bot.jumpButton_PressedThisFrame() || bot.AbilityButtonIsDown(0));
                }

                // Opening the select screen again removes the bot, and only the human is left.
                OpenSelect();
                Assert.Null(PlayerHandler.Get().GetPlayer(2));
                Assert.Same(human, PlayerHandler.Get().PlayerList().Single());
            }
            finally
            {
                Reset(human);
            }
        }

        [Fact]
        public void SelectScreen_CCyclesTheCountWithItsLabel_NothingOnline_NoBotsWithoutAStartedMatch()
        {
            LoadedGame.Ensure();
            Player human = GameContent.AddPlayer(1, 0, V(0f, 0f), LoadedGame.Abilities, "Dash");
            try
            {
                CharacterSelectHandler select = OpenSelect();
                Assert.Contains("CPU opponents: off   (press C)", Engine.GuiBoxes);
                // Three presses go 1, 2, 3. Turning fighting on drops "(standing still)" from the
                // label after one frame.
                for (int i = 0; i < 3; i++) PressC();
                Plugin.CpuFights.Value = true;
                Engine.Frame();
                Assert.Contains("CPU opponents: 3   (press C)", Engine.GuiBoxes);
                // The fourth press wraps the count from 3 back to 0, which shows as off.
                PressC();
                Assert.Equal(0, Plugin.CpuCount.Value);
                Assert.Contains("CPU opponents: off   (press C)", Engine.GuiBoxes);

                GameLobby.isOnlineGame = true;
                // In an online game C changes nothing and no CPU label is drawn.
                PressC();
                Assert.Equal(0, Plugin.CpuCount.Value);
                Assert.DoesNotContain(Engine.GuiBoxes, b => b.StartsWith("CPU"));

                // A start request that doesn't go through, then an online start: no bots.
                GameLobby.isOnlineGame = false;
                Plugin.CpuCount.Value = 2;
                Assert.False(GameContent.StartLocalMatch(select));
                GameLobby.isOnlineGame = true;
                Assert.True(StartMatch(select));
                // The online start succeeds, but the player list holds only the human.
                Assert.Single(PlayerHandler.Get().PlayerList());
            }
            finally
            {
                Reset(human);
            }
        }

        [Fact]
        public void MatchStart_BotsFillUpTo4Players_FreeTeamsAndColours_NamedAbilitiesFirst_NeverAGamepad()
        {
            LoadedGame.Ensure();
            Player a = GameContent.AddPlayer(1, 0, V(0f, 0f), LoadedGame.Abilities, "Dash");
            Player b = GameContent.AddPlayer(2, 2, V(4f, 0f), LoadedGame.Abilities, "Dash");
            // The humans hold teams 0 and 2, and b holds colour material 2.
            b.Color = GameContent.PlayerMaterials[2];
            try
            {
                CharacterSelectHandler select = OpenSelect();
                // Three bots are asked for, but only two fit before the match is full at 4
                // players.
                Plugin.CpuCount.Value = 3;
                // In the result, the two distinct named abilities fill slots 0 and 1 in order. The
                // repeated Invisibility, the unknown "Nope" and "None" take no slot, and Random's
                // pick fills the last slot.
                Plugin.CpuAbilities.Value = "Nope, Random, Invisibility, Invisibility, None, Dash";
                Assert.True(StartMatch(select));

                List<Player> players = PlayerHandler.Get().PlayerList();
                Assert.Equal(new[] { 1, 2, 3, 4 }, players.Select(p => p.Id));
                // The bots take ids 3 and 4 and the free teams 1 and 3, with the matching colour
                // materials 1 and 3.
                Assert.Equal(new[] { 1, 3 }, players.Skip(2).Select(p => p.Team));
                Material[] colours = GameContent.PlayerMaterials;
                Assert.Equal(new[] { colours[1], colours[3] }, players.Skip(2).Select(p => p.Color));
                NamedSpriteList list = LoadedGame.Abilities;
                foreach (Player bot in players.Skip(2))
                {
                    Assert.Same(list.sprites[list.IndexOf("Invisibility")].associatedGameObject, bot.Abilities[0]);
                    Assert.Same(list.sprites[list.IndexOf("Dash")].associatedGameObject, bot.Abilities[1]);
                    int third = list.sprites.FindIndex(s => s.associatedGameObject == bot.Abilities[2]);
                    // The random third ability is never one of the list's first two entries and
                    // never repeats a slot the bot already has.
                    Assert.True(third >= 2 && bot.Abilities[2] != bot.Abilities[0] && bot.Abilities[2] != bot.Abilities[1]);
                    Assert.Same(list.sprites[third].sprite, bot.AbilityIcons[2]);

                    bot.inputDevice = new PlayerDevice();
                    // Even with a device assigned, a bot never reports a valid gamepad.
                    Assert.False(bot.PlayerHasValidGamepad());
                }
            }
            finally
            {
                Reset(a, b);
            }
        }

        [Fact]
        public void Brain_WhenFighting_WalksAtTheNearestEnemy_JumpsAndUsesAbilitiesInRange_TurnsFromTheWater()
        {
            LoadedGame.Ensure();
            // An enemy at x = -4 is nearer to the bot at the origin than the enemy at x = 8.
            Player near = GameContent.AddPlayer(1, 0, V(-4f, 0f), LoadedGame.Abilities, "Dash");
            Player far = GameContent.AddPlayer(2, 1, V(8f, 0f), LoadedGame.Abilities, "Dash");
            Fix water = SceneBounds.WaterHeight;
            float range = Plugin.CpuRange.Value;
            try
            {
                CharacterSelectHandler select = OpenSelect();
                Plugin.CpuCount.Value = 1;
                Plugin.CpuFights.Value = true;
                Assert.True(StartMatch(select));
                // The bot has no slime in the level, so it stands at the origin and counts as stuck.
                Player bot = PlayerHandler.Get().GetPlayer(3);
                bool jumped = false, usedAbility = false;
                for (int i = 0; i < 600; i++)
                {
                    Engine.Frame();
                    // The nearest enemy is to the left, so every frame's input points left. Over
                    // 600 frames the bot must jump and press an ability at least once.
                    Assert.True(((Vector2)bot.InputVector()).x < 0f);
                    jumped |= bot.jumpButton_PressedThisFrame();
                    usedAbility |= bot.AbilityButtonIsDown(0) || bot.AbilityButtonIsDown(1) || bot.AbilityButtonIsDown(2);
                }
                Assert.True(jumped && usedAbility);

                // A player on the bot's own team is no target; out of range, no ability is pressed.
                near.Team = bot.Team;
                // With the near player on the bot's team, the only target is 8 away, which is
                // beyond the range of 5.
                Plugin.CpuRange.Value = 5f;
                for (int i = 0; i < 600; i++)
                {
                    Engine.Frame();
                    Assert.True(((Vector2)bot.InputVector()).x > 0f);
                    // Ability buttons are checked only after 30 frames, so a press begun while the
                    // near target was a valid target does not count.
                    if (i > 30) Assert.False(bot.AbilityButtonIsDown(0) || bot.AbilityButtonIsDown(1) || bot.AbilityButtonIsDown(2));
                }

                // Raising the water to the bot's height of 0 makes one frame turn its input up and
                // to the left, away from the chase to the right.
                SceneBounds.WaterHeight = Fix.Zero;
                Engine.Frame();
                Vector2 away = bot.InputVector();
                Assert.True(away.x < 0f && away.y > 0f);
            }
            finally
            {
                SceneBounds.WaterHeight = water;
                Plugin.CpuRange.Value = range;
                Reset(near, far);
            }
        }
    }
}
