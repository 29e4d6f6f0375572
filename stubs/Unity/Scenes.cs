// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager): the active scene is set by
// BoplModKit.Stubs.Engine.LoadScene. Written from the mod's calls only.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int buildIndex, string name)
        {
            this.buildIndex = buildIndex;
            this.name = name;
        }

        public int buildIndex { get; }
        public string name { get; }
    }

    public static class SceneManager
    {
        internal static Scene active = new Scene(0, "Init");

        public static Scene GetActiveScene()
        {
            return active;
        }
    }
}
