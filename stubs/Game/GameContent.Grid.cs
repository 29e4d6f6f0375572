// Stand-in game content: the ability picker panel of the character select screen, built in code.
// Not part of the game's API.
using UnityEngine;
using UnityEngine.UI;

namespace BoplModKit.Stubs
{
    public static partial class GameContent
    {
        /// <summary>
        /// An ability grid of the given columns in a 400x300 panel with its selection ring and
        /// border, woken as the game wakes it (its entries come from SteamManager's full list),
        /// then linked to the player, if any.
        /// </summary>
        public static AbilityGrid AddAbilityGrid(int columns, Player player = null)
        {
            GameObject go = new GameObject("AbilityGrid", typeof(RectTransform));
            go.SetActive(false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(400f, 300f);
            AbilityGrid grid = go.AddComponent<AbilityGrid>();
            grid.columns = columns;
            GameObject ring = new GameObject("SelectionCircle", typeof(RectTransform), typeof(Image));
            ring.transform.SetParent(go.transform, false);
            grid.selectionCircle = (RectTransform)ring.transform;
            GameObject border = new GameObject("Border", typeof(RectTransform), typeof(Image));
            border.transform.SetParent(go.transform, false);
            grid.borderImage = border.GetComponent<Image>();
            grid.borderImage.color = new Color(0.2f, 0.5f, 0.9f);
            go.SetActive(true);
            if (player != null) grid.Init(player.Id);
            return grid;
        }
    }
}
