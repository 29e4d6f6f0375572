// Stand-in for TextMeshPro's TextMeshProUGUI: holds the text the mod sets; nothing is drawn.
// Written from the mod's calls only.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text { get; set; } = "";
        public bool enableWordWrapping { get; set; } = true;
    }
}
