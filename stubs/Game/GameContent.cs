// Stand-in for the game's own content (its ability list with the prefabs behind it), built in
// code so that the example and the tests build the same game. Not part of the game's API.
using BoplFixedMath;
using UnityEngine;

namespace BoplModKit.Stubs
{
    public static partial class GameContent
    {
        /// <summary>Side of the game's square ability icons, in pixels.</summary>
        public const int IconSize = 128;
        /// <summary>Radius of the opaque disc drawn on each game icon, in pixels.</summary>
        public const int IconArtRadius = 40;

        private static GameObject prefabRoot;

        /// <summary>
        /// The game's full ability list: two entries that are no ability (the random pick and the
        /// empty slot), then the base abilities, each with its prefab and icon.
        /// </summary>
        public static NamedSpriteList BuildAbilityList()
        {
            if (prefabRoot == null)
            {
                prefabRoot = new GameObject("GamePrefabs");
                Object.DontDestroyOnLoad(prefabRoot);
                prefabRoot.SetActive(false);
            }
            NamedSpriteList list = new NamedSpriteList();
            list.sprites.Add(new NamedSprite("Random", Icon(0), null, false));
            list.sprites.Add(new NamedSprite("None", Icon(1), null, false));
            list.sprites.Add(new NamedSprite("Dash", Icon(2), DashPrefab(), false));
            list.sprites.Add(new NamedSprite("Invisibility", Icon(3), InvisibilityPrefab(), false));
            list.sprites.Add(new NamedSprite("Shrink ray", Icon(4), ShrinkRayPrefab(), true));
            list.sprites.Add(new NamedSprite("Teleport", Icon(5), TeleportPrefab(), false));
            list.sprites.Add(new NamedSprite("Rock", Icon(6), BodyAbilityPrefab("Rock"), false));
            return list;
        }

        /// <summary>Creates the SteamManager with the given ability list and wakes it.</summary>
        public static SteamManager WakeSteamManager(NamedSpriteList list)
        {
            GameObject go = new GameObject("SteamManager");
            // The game's managers live across scenes.
            Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            SteamManager manager = go.AddComponent<SteamManager>();
            manager.SetAbilityList(list);
            go.SetActive(true);
            return manager;
        }

        private static GameObject NewPrefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            go.AddComponent<FixTransform>();
            return go;
        }

        private static GameObject DashPrefab()
        {
            GameObject go = NewPrefab("Dash");
            go.AddComponent<Ability>();
            Dash dash = go.AddComponent<Dash>();
            dash.HierarchyNumber = 7;
            dash.anticipationSprite = Icon(2);
            go.AddComponent<PlayerBody>();
            go.AddComponent<PlayerPhysics>();
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<DPhysicsBox>();
            return go;
        }

        private static GameObject InvisibilityPrefab()
        {
            GameObject go = NewPrefab("Invisibility");
            InstantAbility ability = go.AddComponent<InstantAbility>();
            ability.isInvisibilty = true;
            ability.EffectOnEnter = new GameObject("InvisibilityEffect");
            ability.EffectOnEnter.transform.SetParent(go.transform, false);
            go.AddComponent<Invisibility>();
            return go;
        }

        private static GameObject ShrinkRayPrefab()
        {
            GameObject go = NewPrefab("Shrink ray");
            foreach (string part in new[] { "RayParticle", "RayParticleChild", "HitParticle" })
            {
                GameObject child = new GameObject(part);
                child.transform.SetParent(go.transform, false);
                child.AddComponent<ParticleSystem>();
            }
            go.AddComponent<ShootScaleChange>();
            return go;
        }

        private static GameObject TeleportPrefab()
        {
            GameObject go = BodyAbilityPrefab("Teleport");
            go.AddComponent<Teleport>();
            return go;
        }

        private static GameObject BodyAbilityPrefab(string name)
        {
            GameObject go = NewPrefab(name);
            go.AddComponent<Ability>();
            go.AddComponent<PlayerBody>();
            go.AddComponent<PlayerPhysics>();
            go.AddComponent<SpriteRenderer>();
            return go;
        }

        /// <summary>A game icon: an opaque disc of IconArtRadius on a transparent square.</summary>
        private static Sprite Icon(int seed)
        {
            Texture2D tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            float c = (IconSize - 1) / 2f;
            Color ink = new Color(0.2f + 0.1f * seed, 0.5f, 0.9f - 0.1f * seed, 1f);
            for (int y = 0; y < IconSize; y++)
                for (int x = 0; x < IconSize; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    tex.SetPixel(x, y, d < IconArtRadius ? ink : Color.clear);
                }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
