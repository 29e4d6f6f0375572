// Stand-in game content: a level scene (its platforms, team spawns and session handler) and the
// menu's version label, built in code and woken as the game wakes them. Not part of the game's API.
using BoplFixedMath;
using TMPro;
using UnityEngine;

namespace BoplModKit.Stubs
{
    public static partial class GameContent
    {
        /// <summary>Build index of level 0's scene; level n is the scene at FirstLevelBuildIndex + n.</summary>
        public const int FirstLevelBuildIndex = 6;

        private static Sprite levelPlatformSprite;

        /// <summary>
        /// Loads level's scene (named "Ledges n") as the game does: the scene's objects are built,
        /// a level root holding a resizable ground, a fixed ledge and a moving rotated platform,
        /// and the session handler with four team spawns, then the handler wakes.
        /// </summary>
        public static GameSessionHandler LoadLevel(int level)
        {
            Engine.LoadScene(FirstLevelBuildIndex + level, "Ledges " + level);
            GameObject root = new GameObject("Level");
            LevelPlatform("Ground", 0f, -4f, 8f, 1f, 0f, PlatformType.grass, root).AddComponent<ResizablePlatform>();
            LevelPlatform("Ledge", -7f, 3f, 2.5f, 0.5f, 0f, PlatformType.snow, root);
            LevelPlatform("Mover", 6f, 2f, 2f, 0.5f, 30f, PlatformType.ice, root).AddComponent<AnimateVelocity>();

            GameObject go = new GameObject("GameSessionHandler");
            go.SetActive(false);
            GameSessionHandler handler = go.AddComponent<GameSessionHandler>();
            handler.Level = root;
            handler.levelType = LevelType.land;
            handler.teamSpawns = new[] { LevelPoint(-6f, -2f), LevelPoint(6f, -2f), LevelPoint(-7f, 5f), LevelPoint(6f, 5f) };
            go.SetActive(true);
            return handler;
        }

        /// <summary>The menu's version label: a printText on a TextMeshProUGUI, woken as the menu wakes it.</summary>
        public static TextMeshProUGUI WakeVersionLabel()
        {
            GameObject go = new GameObject("Version");
            go.SetActive(false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            go.AddComponent<printText>();
            go.SetActive(true);
            return label;
        }

        /// <summary>A level platform with its sprite and its rounded-rectangle material.</summary>
        private static GameObject LevelPlatform(string name, float x, float y, float halfWidth, float halfHeight, float degrees, PlatformType type, GameObject root)
        {
            if (levelPlatformSprite == null)
            {
                Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                levelPlatformSprite = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 32f);
                levelPlatformSprite.name = "RoundedRect";
            }
            StickyRoundedRectangle platform = AddPlatform(name, LevelPoint(x, y), (Fix)halfWidth, (Fix)halfHeight, root.transform);
            platform.platformType = type;
            platform.GetComponent<FixTransform>().rotation = (Fix)(degrees / Mathf.Rad2Deg);
            SpriteRenderer sr = platform.GetComponent<SpriteRenderer>();
            sr.sprite = levelPlatformSprite;
            sr.sharedMaterial.SetFloat("_RWidth", halfWidth);
            sr.sharedMaterial.SetFloat("_RHeight", halfHeight);
            sr.sharedMaterial.SetFloat("_BevelRadius", 0.5f);
            return platform.gameObject;
        }

        private static Vec2 LevelPoint(float x, float y)
        {
            return new Vec2((Fix)x, (Fix)y);
        }
    }
}
