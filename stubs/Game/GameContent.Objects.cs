// Stand-in game content: a loose projectile body, built in code. Not part of the game's API.
using BoplFixedMath;
using UnityEngine;

namespace BoplModKit.Stubs
{
    public static partial class GameContent
    {
        /// <summary>A projectile on the Projectile layer at position, flying at velocity, owned by no one.</summary>
        public static Projectile AddProjectile(Vec2 position, Vec2 velocity)
        {
            GameObject go = new GameObject("Projectile");
            go.layer = LayerMask.NameToLayer("Projectile");
            go.AddComponent<FixTransform>().position = position;
            go.AddComponent<BoplBody>().velocity = velocity;
            return go.AddComponent<Projectile>();
        }
    }
}
