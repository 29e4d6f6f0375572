// Stand-in for UnityEngine.UI.Image and UnityEngine.Events (UnityEvent, UnityAction): they hold
// what the mod sets; nothing is drawn. Written from the mod's calls only.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction listeners;

        public void AddListener(UnityAction call)
        {
            listeners += call;
        }

        public void Invoke()
        {
            listeners?.Invoke();
        }
    }
}
