// Stand-in for the game's character select screen and for what its local match start does, built
// in code. Not part of the game's API.
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BoplModKit.Stubs
{
    public static partial class GameContent
    {
        private static GameObject match;

        /// <summary>
        /// Opens the character select screen with the player colours (its Start runs on the next
        /// frame); a running match ends.
        /// </summary>
        public static CharacterSelectHandler OpenCharacterSelect()
        {
            if (match != null) Object.DestroyImmediate(match);
            CharacterSelectHandler select = new GameObject("CharacterSelect").AddComponent<CharacterSelectHandler>();
            select.SetPlayerColors(new PlayerColors(PlayerMaterials.Select(m => new PlayerColor { playerMaterial = m }).ToArray()));
            return select;
        }

        /// <summary>
        /// Presses start on the select screen. When the start goes through, the select screen
        /// closes and the local match begins: every player in the list gets an InputUpdater (with
        /// its PlayerInput), initialised with the player's id. Returns whether the match started.
        /// </summary>
        public static bool StartLocalMatch(CharacterSelectHandler select)
        {
            select.PressStart();
            if (!select.MatchStarting) return false;
            Object.DestroyImmediate(select.gameObject);
            match = new GameObject("LocalMatch");
            foreach (Player player in PlayerHandler.Get().PlayerList().ToArray())
            {
                GameObject go = new GameObject("InputUpdater" + player.Id);
                go.transform.SetParent(match.transform, false);
                go.AddComponent<PlayerInput>();
                go.AddComponent<InputUpdater>().Init(player.Id);
            }
            return true;
        }
    }
}
