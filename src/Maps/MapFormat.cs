using System.Collections.Generic;

namespace BoplModKit.Maps
{
    // Custom maps are JSON files in <mod dir>/maps/. ONLINE: everyone playing
    // together must have the same files.
    //
    // {
    //   "name": "Cave",
    //   "level": 3,
    //   "spawns": [[-8, 0], [8, 0], [0, 7], [0, -7]],
    //   "platforms": [
    //     { "x": 0, "y": 0, "halfWidth": 5, "halfHeight": 0.8 },
    //     { "x": 2, "y": -2, "copyFrom": 0, "rotation": 90 }
    //   ]
    // }
    //
    //   level       which scene hosts it; -1 keeps the default cycle
    //   spawns      fixed spawn positions, cycled per player
    //   platforms   copyFrom = template index (0-based); rotation in degrees
    //   bevel       rounding of the platform sprite: 0 sharp corners,
    //               2 corners fully round (default 1, light rounding)
    public class MapFile
    {
        public string name;
        public int level = -1; // -1 = inherit the default cycle
        /// <summary>
        /// True when the field is absent.
        /// </summary>
        public bool enabled = true;
        /// <summary>
        /// Each entry is an [x, y] pair.
        /// </summary>
        public List<float[]> spawns;
        public List<PlatformDef> platforms = new List<PlatformDef>();
    }

    public class PlatformDef
    {
        public float x, y;
        /// <summary>
        /// A default platform is 10 wide and 2 high.
        /// </summary>
        public float halfWidth = 5f, halfHeight = 1f;
        public float bevel = 1f; // sprite bevel: 0 rectangle .. 2 fully round
        public float rotation;
        /// <summary>
        /// Defaults to 0, the first template.
        /// </summary>
        public int copyFrom; // template index this instance clones
    }
}
