/*
 * Adds local CPU players and drives them. When a start request goes through at character select,
 * the TryStartGame_inner patch calls AddBots, which appends bot Player entries to the player list
 * and records their ids in BotIds. When an InputUpdater is initialised for one of those ids, the
 * Init patch attaches a CpuBrain instead of binding a device, and the Update patch skips the stock
 * updater on that object. Each frame, CpuBrain writes a forced input profile that chases the
 * nearest enemy. The Start patch removes old bots and clears BotIds, and CpuMenuOverlay lets the C
 * key change the bot count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BoplModKit.Cpu
{
    // A crude bot, one per controlled player. Writes the player's per-frame input
    // profile directly.
    // It is deliberately bad: walk at the nearest enemy, jump, and fire abilities
    // when they are close.
    internal class CpuBrain : MonoBehaviour
    {
        /// <summary>
        /// Assigned by the Init patch straight after AddComponent, before Start runs, so the seed
        /// in Start already sees it.
        /// </summary>
        public int playerId;

        /// <summary>
        /// Seconds the jump button stays pressed; jumpCooldown must reach zero before a new press
        /// can begin.
        /// </summary>
        private float jumpHold;
        private float jumpCooldown;
        /// <summary>
        /// One entry per ability slot 0..2: hold time still pressed and seconds until the slot may
        /// fire again.
        /// </summary>
        private readonly float[] abilityHold = new float[3];
        private readonly float[] abilityCooldown = new float[3];
        /// <summary>
        /// Seconds until a new random wander direction is picked; used only while there is no
        /// target.
        /// </summary>
        private float wanderTimer;
        private float wanderDir = 1f;
        /// <summary>
        /// Position from the previous frame and time spent barely moving, used to detect being
        /// stuck.
        /// </summary>
        private Vector2 lastPos;
        private float stuckTime;
        private System.Random rng;

        void Start()
        {
            // The seed mixes the player id with the frame count, so bots created in the same frame
            // get different sequences, e.g. playerId 2 at frame 100 gives 15938.
            rng = new System.Random(playerId * 7919 + Time.frameCount);
            // Initial cooldowns of 1.5 to 3.5 seconds keep every slot from firing in the first
            // frames of a match.
            for (int i = 0; i < 3; i++) abilityCooldown[i] = 1.5f + (float)rng.NextDouble() * 2f;
        }

        private float Rand() { return (float)rng.NextDouble(); }

        void Update()
        {
            PlayerHandler handler = PlayerHandler.Get();
            Player me = handler != null ? handler.GetPlayer(playerId) : null;
            // Nothing is written when the handler or this player cannot be found.
            if (me == null) return;

            // When dead, paused or with fighting turned off, every button is released and the aim
            // byte is 0, so the bot stands still.
            if (!me.IsAlive || GameSessionHandler.GameIsPaused || !Plugin.CpuFights.Value)
            {
                me.ForceSetInputProfile(false, false, false, false, false, false,
                    0, false, false, false, false);
                return;
            }

            float dt = Time.deltaTime;
            // Clamped to 0..1. It scales the extra-jump chance, the fire chance and the ability
            // cooldown.
            float aggression = Mathf.Clamp01(Plugin.CpuAggression.Value);
            Vector2 pos = (Vector2)me.Position;
            float water = (float)SceneBounds.WaterHeight;

            // A null target switches the code below to wandering.
            Player target = FindTarget(me, handler.PlayerList(), pos);

            // Desired movement and aiming direction
            Vector2 moveWant;
            Vector2 aimWant;
            bool wantJump = false;

            if (target != null)
            {
                Vector2 to = (Vector2)target.Position - pos;
                // Keep a little distance.
                float desired = Mathf.Abs(to.x) > 2.5f
                    ? Mathf.Sign(to.x)
                    : (-Mathf.Sign(to.x) * 0.4f);
                moveWant = new Vector2(desired, 0f);
                aimWant = to.normalized;
                // The per-frame chance dt*2.5 averages about 2.5 jumps a second while the target
                // is more than 2.5 units higher; at 60 fps that is roughly 4% per frame.
                if (to.y > 2.5f && Rand() < dt * 2.5f) wantJump = true;
            }
            else
            {
                wanderTimer -= dt;
                if (wanderTimer <= 0f)
                {
                    // A new direction is held for 1 to 3 seconds, then picked again with even
                    // odds.
                    wanderTimer = 1f + Rand() * 2f;
                    wanderDir = Rand() < 0.5f ? -1f : 1f;
                }
                moveWant = new Vector2(wanderDir, 0f);
                aimWant = moveWant;
            }

            // Never drift toward the water, whatever is happening
            if (pos.y < water + 3.5f)
            {
                // This runs after the target logic, so it overrides it. The bot heads toward x = 0
                // and upward: at pos.x = 5 the vector is (-1, 0.6) normalised, about (-0.86,
                // 0.51). At pos.x = 0 it counts as positive, so the bot moves left.
                moveWant = new Vector2(-Mathf.Sign(pos.x == 0f ? 1f : pos.x), 0.6f).normalized;
                aimWant = moveWant;
                wantJump = true;
            }

            // Jump when stuck against something
            if ((pos - lastPos).sqrMagnitude < (0.02f * 0.02f)) stuckTime += dt;
            else stuckTime = 0f;
            lastPos = pos;
            // After 0.8 s of barely moving, the bot jumps and the timer restarts.
            if (stuckTime > 0.8f) { wantJump = true; stuckTime = 0f; }

            // Aggression adds a jump now and then regardless
            if (Rand() < dt * 0.35f * (0.5f + aggression)) wantJump = true;

            // The cooldown also ticks during a hold. A press lasts 0.08 s and the next one can
            // start 0.35 s after the previous one began; wantJump is ignored while a press is
            // held.
            jumpCooldown -= dt;
            if (jumpHold > 0f) { jumpHold -= dt; }
            else if (wantJump && jumpCooldown <= 0f)
            {
                jumpHold = 0.08f;
                jumpCooldown = 0.35f;
            }
            bool jump = jumpHold > 0f;

            // Abilities
            bool[] abilities = new bool[3];
            // Only slots that have an ability are processed, and at most 3; timers of other slots
            // stay untouched and their buttons stay false.
            int slots = me.Abilities != null ? Mathf.Min(3, me.Abilities.Count) : 0;
            // With no target the distance is float.MaxValue, so the range test below fails and
            // nothing fires.
            float distance = target != null ? Vector2.Distance(pos, (Vector2)target.Position) : float.MaxValue;
            for (int i = 0; i < slots; i++)
            {
                abilityCooldown[i] -= dt;
                // A slot still being held keeps its button down and skips the fire roll; its
                // cooldown keeps ticking meanwhile.
                if (abilityHold[i] > 0f)
                {
                    abilityHold[i] -= dt;
                    abilities[i] = true;
                    continue;
                }
                // Firing needs the target within CpuRange, an expired cooldown and a random roll.
                // At aggression 0.5 the rate is 0.6 + 1.2 = 1.8 per second on average.
                bool fire = distance < Plugin.CpuRange.Value
                    && abilityCooldown[i] <= 0f
                    && Rand() < dt * (0.6f + 2.4f * aggression);
                if (fire)
                {
                    // The button is held 0.2 to 0.4 s. The cooldown goes from 4 s at aggression 0
                    // down to 1 s at aggression 1, plus up to 1.5 s; at aggression 0.5 that is 2.5
                    // to 4 s.
                    abilityHold[i] = 0.2f + Rand() * 0.2f;
                    abilityCooldown[i] = Mathf.Lerp(4.0f, 1.0f, aggression) + Rand() * 1.5f;
                    abilities[i] = true;
                }
            }

            // The stick points at the target only while an ability is pressed; otherwise it
            // follows the movement direction.
            byte aim = Player.InputProfile.JoyStickAngleByteFromVector(
                (Vec2)(abilities[0] || abilities[1] || abilities[2] ? aimWant : moveWant));

            // Only the jump flag, the three ability flags and the aim byte are driven; every other
            // flag is false.
            me.ForceSetInputProfile(false, false, jump, abilities[0], abilities[1], abilities[2],
                aim, false, false, false, false);
        }

        /// <summary>
        /// Finds the living player nearest by squared distance that is on a different team. On a
        /// tie, the one earlier in the list wins. Returns null when no enemy is alive.
        /// </summary>
        private static Player FindTarget(Player me, List<Player> players, Vector2 pos)
        {
            Player best = null;
            float bestDist = float.MaxValue;
            foreach (Player p in players)
            {
                if (p == null || p == me || !p.IsAlive) continue;
                if (p.Team == me.Team) continue;
                float d = ((Vector2)p.Position - pos).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }
    }

    // Add the bots when the game is started, as players in the local player list.
    internal static class CpuPlayers
    {
        /// <summary>
        /// A null player is never a bot.
        /// </summary>
        public static bool IsBot(int playerId) { return BotIds.Contains(playerId); }
        public static bool IsBot(Player p) { return p != null && BotIds.Contains(p.Id); }

        /// <summary>
        /// Filled by AddBots and cleared by AddBots and by the character-select Start patch; the
        /// Harmony patches use it to tell bots from people.
        /// </summary>
        internal static readonly HashSet<int> BotIds = new HashSet<int>();
        /// <summary>
        /// Shared by every PickAbilities call.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        internal static void AddBots(CharacterSelectHandler handler)
        {
            // The ids are cleared before any early return, so an online game or a count of 0
            // leaves no stale bot ids.
            BotIds.Clear();
            // The config value is clamped to 0..3 bots.
            int wanted = Mathf.Clamp(Plugin.CpuCount.Value, 0, 3);
            if (wanted == 0) return;
            if (GameLobby.isOnlineGame) return;

            List<Player> players = PlayerHandler.Get().PlayerList();
            // playerColors is a private field of the handler, read through reflection.
            PlayerColors colors = Traverse.Create(handler).Field("playerColors").GetValue<PlayerColors>();
            NamedSpriteList icons = SteamManager.instance.abilityIcons;
            // Ability slot count comes from Settings, 3 when none exist, clamped to 1..3.
            int slots = Mathf.Clamp(Settings.Get() != null ? Settings.Get().NumberOfAbilities : 3, 1, 3);

            HashSet<int> usedTeams = new HashSet<int>(players.Select(p => p.Team));
            HashSet<Material> usedColors = new HashSet<Material>(players.Select(p => p.Color));

            // Stops at four players in total: with 2 humans and a count of 3, only two bots are
            // added.
            for (int i = 0; i < wanted && players.Count < 4; i++)
            {
                // The id is one past the current list size, so each added bot raises the next id
                // by one.
                int id = players.Count + 1;
                // Picks the lowest team number 0..3 nobody uses. The set never holds more teams
                // than the list holds players, which is under 4 here, so a free team is found.
                int team = Enumerable.Range(0, 4).FirstOrDefault(t => !usedTeams.Contains(t));
                usedTeams.Add(team);

                Player bot = new Player(id, team);
                // The bot gets no device, key bindings or keyboard; the empty lists are filled by
                // PickAbilities below.
                bot.UsesKeyboardAndMouse = false;
                bot.CanUseAbilities = true;
                bot.inputDevice = null;
                bot.CustomKeyBinding = null;
                bot.Abilities = new List<GameObject>(3);
                bot.AbilityIcons = new List<Sprite>(3);

                // The first colour material not yet taken is used; if all are taken, bot.Color
                // keeps what the constructor set.
                if (colors != null)
                {
                    for (int k = 0; k < colors.Length; k++)
                    {
                        Material m = colors[k].playerMaterial;
                        if (!usedColors.Contains(m)) { bot.Color = m; usedColors.Add(m); break; }
                    }
                }

                // Abilities and AbilityIcons are filled in the same order, so index k of one
                // matches index k of the other.
                foreach (int idx in PickAbilities(icons, slots))
                {
                    bot.Abilities.Add(icons.sprites[idx].associatedGameObject);
                    bot.AbilityIcons.Add(icons.sprites[idx].sprite);
                }

                players.Add(bot);
                BotIds.Add(id);
                Plugin.Log.LogInfo(string.Format("CPU player {0} (team {1}) with: {2}",
                    id, team, string.Join(", ", bot.Abilities.Select(a => a.name).ToArray())));
            }
        }

        // Abilities named in the config first, then random ones; the first two icons
        // are never picked.
        private static IEnumerable<int> PickAbilities(NamedSpriteList icons, int slots)
        {
            // Names from the config come first and random indexes fill the rest. The result can be
            // shorter than slots if the pool runs out.
            List<int> chosen = new List<int>();
            string spec = Plugin.CpuAbilities.Value.Trim();
            // An empty setting or "random" in any case skips the name list.
            bool random = spec.Equals("random", StringComparison.OrdinalIgnoreCase) || spec.Length == 0;
            if (!random)
            {
                foreach (string name in spec.Split(','))
                {
                    int idx = icons.IndexOf(name.Trim());
                    // An index must be 2 or higher, have a game object and not be chosen yet. With
                    // "a, b" and 3 slots, a and b are taken and one random slot is added.
                    if (idx >= 2 && icons.sprites[idx].associatedGameObject != null && !chosen.Contains(idx)) chosen.Add(idx);
                    if (chosen.Count == slots) break;
                }
            }
            // The pool starts at index 2 and excludes entries without a game object or already
            // chosen; each draw removes the index, so there are no repeats.
            List<int> pool = Enumerable.Range(2, icons.sprites.Count - 2)
                .Where(i => icons.sprites[i].associatedGameObject != null && !chosen.Contains(i)).ToList();
            while (chosen.Count < slots && pool.Count > 0)
            {
                int idx = pool[Rng.Next(pool.Count)];
                pool.Remove(idx);
                chosen.Add(idx);
            }
            return chosen;
        }
    }

    // Bots are added once a start request has gone through: startButtonAvailable
    // was set before the call and cleared by it.
    [HarmonyPatch(typeof(CharacterSelectHandler), "TryStartGame_inner")]
    internal static class CharacterSelectHandler_TryStart_Cpu
    {
        /// <summary>
        /// Records the start-button flag before the original runs; Harmony hands it to the Postfix
        /// as __state.
        /// </summary>
        private static void Prefix(out bool __state)
        {
            __state = CharacterSelectHandler.startButtonAvailable;
        }

        /// <summary>
        /// Bots are added only when the flag went from true to false during the call. An exception
        /// is logged instead of thrown, so the start goes on without bots.
        /// </summary>
        private static void Postfix(CharacterSelectHandler __instance, bool __state)
        {
            // The match did not start: no bots.
            if (!__state || CharacterSelectHandler.startButtonAvailable) return;
            try { CpuPlayers.AddBots(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Could not add CPU players: " + e); }
        }
    }

    // Drop bots left in the player list from an earlier match.
    [HarmonyPatch(typeof(CharacterSelectHandler), "Start")]
    internal static class CharacterSelectHandler_Start_Cpu
    {
        /// <summary>
        /// Runs before the select screen starts: removes bot players from the list, then forgets
        /// their ids.
        /// </summary>
        private static void Prefix()
        {
            PlayerHandler.Get()?.PlayerList()?.RemoveAll(p => CpuPlayers.IsBot(p));
            CpuPlayers.BotIds.Clear();
        }
    }

    // A bot's InputUpdater is marked as inited without a device, its PlayerInput is
    // disabled, and a CpuBrain writes the input profile instead.
    [HarmonyPatch(typeof(InputUpdater), "Init")]
    internal static class InputUpdater_Init_Cpu
    {
        /// <summary>
        /// Human players run the original Init. For bots, the linked player and the inited flag are
        /// set through reflection, PlayerInput is disabled and a CpuBrain is attached; returning
        /// false skips the original Init.
        /// </summary>
        private static bool Prefix(InputUpdater __instance, int playerId)
        {
            if (!CpuPlayers.IsBot(playerId)) return true;

            Traverse tr = Traverse.Create(__instance);
            tr.Field("linkedPlayer").SetValue(PlayerHandler.Get().GetPlayer(playerId));
            tr.Field("hasBeenInited").SetValue(true);

            // Nothing reads the bot's device.
            PlayerInput pi = __instance.GetComponent<PlayerInput>();
            if (pi != null) pi.enabled = false;

            __instance.gameObject.AddComponent<CpuBrain>().playerId = playerId;
            return false;
        }
    }

    /// <summary>
    /// Returning false skips the original InputUpdater.Update on any object that carries a
    /// CpuBrain; other players run it as usual.
    /// </summary>
    [HarmonyPatch(typeof(InputUpdater), "Update")]
    internal static class InputUpdater_Update_Cpu
    {
        private static bool Prefix(InputUpdater __instance)
        {
            return __instance.GetComponent<CpuBrain>() == null;
        }
    }

    // Bots never have a gamepad.
    [HarmonyPatch(typeof(Player), "PlayerHasValidGamepad")]
    internal static class Player_PlayerHasValidGamepad_Cpu
    {
        /// <summary>
        /// For bots the result is forced to false and the original method is skipped.
        /// </summary>
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (!CpuPlayers.IsBot(__instance)) return true;
            __result = false;
            return false;
        }
    }

    // Small indicator with the live count, so the host can change it during the
    // ready check too. C cycles 0..3.
    internal class CpuMenuOverlay : MonoBehaviour
    {
        /// <summary>
        /// Null until a CharacterSelectHandler is found; the overlay does nothing without one.
        /// </summary>
        private CharacterSelectHandler handler;
        /// <summary>
        /// Unscaled time throttles FindObjectOfType to twice a second while no handler is found,
        /// and it still advances when the time scale is 0.
        /// </summary>
        private float nextLookup;
        private GUIStyle style;

        public static void Create()
        {
            // The object survives scene loads and stays hidden in the hierarchy, so one overlay
            // serves every character select.
            GameObject go = new GameObject("BoplModKit_CpuMenu");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<CpuMenuOverlay>();
        }

        void Update()
        {
            if (handler == null && Time.unscaledTime >= nextLookup)
            {
                nextLookup = Time.unscaledTime + 0.5f;
                handler = UnityEngine.Object.FindObjectOfType<CharacterSelectHandler>();
            }
            if (handler == null) return;
            if (GameLobby.isOnlineGame) return;

            Keyboard kb = Keyboard.current;
            if (kb != null && kb.cKey.wasPressedThisFrame)
            {
                // Each press cycles the count 0, 1, 2, 3, 0.
                Plugin.CpuCount.Value = (Plugin.CpuCount.Value + 1) % 4;
                AudioManager.Get()?.Play("navigateMenu");
            }
        }

        void OnGUI()
        {
            if (handler == null || GameLobby.isOnlineGame) return;
            // The style is built lazily here because GUI.skin is only usable inside OnGUI. The
            // font size is a fortieth of the screen height, at least 18: 27 at 1080 pixels.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box) { fontSize = Mathf.Max(18, Screen.height / 40), alignment = TextAnchor.MiddleCenter };
                style.normal.textColor = Color.white;
            }
            int n = Plugin.CpuCount.Value;
            string fight = Plugin.CpuFights.Value ? "" : " (standing still)";
            string text = n == 0 ? "CPU opponents: off   (press C)" : string.Format("CPU opponents: {0}{1}   (press C)", n, fight);
            Vector2 s = style.CalcSize(new GUIContent(text));
            float w = s.x + 30f;
            // Centred horizontally, 30 pixels above the bottom, with 12 pixels of height added
            // around the text.
            GUI.Box(new Rect((Screen.width - w) / 2f, Screen.height - s.y - 30f, w, s.y + 12f), text, style);
        }
    }
}
