/*
 * Declares a teammate HUD contract: creating, placing and destroying named lines, shifting the
 * root or lower elements vertically, and exposing font size, offset, marker and siblings.
 */
using System.Collections.Generic;

namespace MycopunkShared
{
    public interface IHudLine
    {
        string Name { get; set; }
    }

    public interface ITeammateHud
    {
        float NameFontSize { get; }
        bool HasPrevious { get; }
        float Offset { get; set; }
        string Marker { get; set; }
        IEnumerable<IHudLine> Siblings { get; }
        IHudLine CreateLine(string name);
        void DestroyLine(IHudLine line);
        void MoveLower(float dy);
        void MoveRoot(float dy);
        void PlaceLine(IHudLine line, float below);
    }
}
