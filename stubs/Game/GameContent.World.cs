// Stand-in game content: players with their slimes, platforms and projectiles, built in code.
// Not part of the game's API.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace BoplModKit.Stubs
{
    public static partial class GameContent
    {
        public static readonly Material[] PlayerMaterials =
        {
            new Material("Slime") { name = "Red" },
            new Material("Slime") { name = "Blue" },
            new Material("Slime") { name = "Green" },
            new Material("Slime") { name = "Yellow" },
        };

        /// <summary>
        /// Adds a player to the player list with a slime at position, holding the named abilities
        /// of list in its slots.
        /// </summary>
        public static Player AddPlayer(int id, int team, Vec2 position, NamedSpriteList list, params string[] abilities)
        {
            Player player = new Player(id, team) { Color = PlayerMaterials[(id - 1) % PlayerMaterials.Length] };
            GameObject go = new GameObject("Player" + id);
            go.layer = LayerMask.NameToLayer("Player");
            go.AddComponent<FixTransform>();
            go.AddComponent<PlayerBody>();
            PlayerPhysics physics = go.AddComponent<PlayerPhysics>();
            go.AddComponent<PlayerCollision>();
            SpriteRenderer sprite = go.AddComponent<SpriteRenderer>();
            sprite.sortingLayerName = "Player";
            sprite.sortingOrder = 10 * id;
            SlimeController slime = go.AddComponent<SlimeController>();
            slime.playerNumber = id;
            slime.playerPhysics = physics;
            slime.playerSprite = sprite;
            List<AbilityReadyIndicator> indicators = new List<AbilityReadyIndicator>();
            foreach (string name in abilities)
            {
                NamedSprite entry = list.sprites[list.IndexOf(name)];
                player.Abilities.Add(entry.associatedGameObject);
                player.AbilityIcons.Add(entry.sprite);
                slime.abilities.Add(entry.associatedGameObject.GetComponent<AbilityMonoBehaviour>());
                GameObject icon = new GameObject("AbilityReadyIndicator" + indicators.Count);
                icon.transform.SetParent(go.transform, false);
                icon.transform.localPosition = new Vector3(indicators.Count - (abilities.Length - 1) / 2f, 1.2f, 0f);
                icon.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
                AbilityReadyIndicator indicator = icon.AddComponent<AbilityReadyIndicator>();
                indicator.spriteRen = icon.AddComponent<SpriteRenderer>();
                indicator.spriteRen.sprite = entry.sprite;
                indicator.spriteRen.sortingOrder = sprite.sortingOrder + 1;
                indicators.Add(indicator);
            }
            slime.AbilityReadyIndicators = indicators.ToArray();
            player.slime = slime;
            slime.GetComponent<FixTransform>().position = position;
            PlayerHandler.Get().PlayerList().Add(player);
            return player;
        }

        /// <summary>Removes the player from the list and its slimes from the level.</summary>
        public static void RemovePlayer(Player player)
        {
            PlayerHandler.Get().PlayerList().Remove(player);
            if (player.slime != null) Object.DestroyImmediate(player.slime.gameObject);
            foreach (SlimeController s in Object.FindObjectsOfType<SlimeController>())
                if (s.GetPlayerId() == player.Id) Object.DestroyImmediate(s.gameObject);
        }

        /// <summary>A projectile on the Projectile layer at position, flying at velocity, owned by no one.</summary>
        public static Projectile AddProjectile(Vec2 position, Vec2 velocity)
        {
            GameObject go = new GameObject("Projectile");
            go.layer = LayerMask.NameToLayer("Projectile");
            go.AddComponent<FixTransform>().position = position;
            go.AddComponent<BoplBody>().velocity = velocity;
            return go.AddComponent<Projectile>();
        }

        /// <summary>A platform: a rounded rectangle centred at position.</summary>
        public static StickyRoundedRectangle AddPlatform(string name, Vec2 position, Fix halfWidth, Fix halfHeight, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.layer = LayerMask.NameToLayer("Default");
            FixTransform ft = go.AddComponent<FixTransform>();
            DPhysicsRoundedRect shape = go.AddComponent<DPhysicsRoundedRect>();
            shape.halfExtents = new Vec2(halfWidth, halfHeight);
            shape.radius = (Fix)0.5f;
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sharedMaterial = new Material("Platform");
            StickyRoundedRectangle platform = go.AddComponent<StickyRoundedRectangle>();
            ft.position = position;
            return platform;
        }
    }
}
