// Stand-in game content: ability prefabs that carry their own component, built in code. Not part
// of the game's API.
using UnityEngine;

namespace BoplModKit.Stubs
{
    public static partial class GameContent
    {
        private static GameObject TeleportPrefab()
        {
            GameObject go = BodyAbilityPrefab("Teleport");
            go.AddComponent<Teleport>();
            return go;
        }
    }
}
