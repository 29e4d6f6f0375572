/*
 * Read-only pair of colours plus a glyph, passed with each custom ability to IconLoader.Load.
 */
using UnityEngine;

namespace BoplModKit.Abilities
{
    internal sealed class IconStyle
    {
        public readonly Color Fill;
        public readonly Color Ring;
        public readonly Glyph Glyph;
        public IconStyle(Color fill, Color ring, Glyph glyph) { Fill = fill; Ring = ring; Glyph = glyph; }
    }
}
