/*
 * Plain data types for an HMI preview: a snapshot holds screens, each screen holds positioned,
 * styled items with their tag, binding and event links, a diff records per-item changes against
 * another snapshot, and render options control output. Beyond the lookup on the diff and a helper
 * that turns empty lists into null, the types carry no behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneLio
{
    // In-memory model of an HMI screen item for the preview.
    internal sealed class PvItem
    {
        // geometry and style ------------------------------------------------
        public string Name, Type, Kind;
        public double X, Y, W, H, Rotation;
        public double? RotX, RotY;
        public bool Visible = true;
        public double Opacity = 1.0;
        public string Back, Border, Fore;
        public double BorderWidth;
        public double[] Corners;
        public string Dash;
        public double[] Line;
        public List<double[]> Points;
        // texts -------------------------------------------------------------
        public string Text;
        public double FontSize;
        public string FontFamily, FontWeight;
        public bool Italic;
        public string HAlign, VAlign;
        public string Format;
        // runtime links -----------------------------------------------------
        public string IoMode;
        public string Tag;
        public string Target;
        public string Graphic;
        public string Contained;
        public string Accent;
        public bool? State;
        public List<string> Bindings;
        public List<string> Events;
        public string Error;
    }

    internal sealed class PvScreen
    {
        public string Name, Group;
        public double Width, Height;
        public string Back;
        public List<PvItem> Items = new List<PvItem>();
        public List<string> Events;
    }

    internal sealed class PvSnapshot
    {
        public int Version = 1;
        public string Tool = "tia_hmi_preview";
        public string Hmi, Created;
        public List<PvScreen> Screens = new List<PvScreen>();
    }

    internal sealed class PvChange
    {
        public string Item, Type;
        /// <summary>
        /// The Newtonsoft attribute leaves this out of JSON output, so the earlier item state is
        /// available in memory but not serialized.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public PvItem Before;
        public List<string> Kinds = new List<string>();
        public List<string> Details = new List<string>();
    }

    internal sealed class PvDiff
    {
        public string Against;
        public List<string> ScreenChanges = new List<string>();
        public List<PvChange> Changes = new List<PvChange>();
        /// <summary>
        /// Linear search returning the first change recorded for that item name, or null if there
        /// is none.
        /// </summary>
        public PvChange For(string name) { return Changes.FirstOrDefault(c => c.Item == name); }
    }

    internal sealed class PvRenderOptions
    {
        public bool ShowNames, ShowBindings;
        public int Grid = 0;                            // px; 0 = none
        public bool OmitHidden;
        public string IdPrefix = "p";
        public bool Standalone = true;
    }

    internal static class PvExtensions
    {
        /// <summary>
        /// Returns null for a null or empty list, otherwise the same list instance.
        /// </summary>
        public static List<T> NullIfEmpty<T>(this List<T> l)
        { return l != null && l.Count > 0 ? l : null; }
    }

}
