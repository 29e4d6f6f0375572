// Stand-in for UnityEngine's Time, Screen and LayerMask: time is advanced by
// BoplModKit.Stubs.Engine.Frame, the screen is a fixed 1920x1080 and the layers are the
// project's table. Written from the mod's calls only.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public struct LayerMask
    {
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "wall", "Explosion", "LethalTerrain", "Rope", "Projectile"
        };

        /// <summary>-1 for a name that is not a layer.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return System.Array.IndexOf(names, layerName);
        }

        /// <summary>"" for a layer without a name.</summary>
        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < names.Length ? names[layer] : "";
        }
    }
}
