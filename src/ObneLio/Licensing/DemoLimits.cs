using System;
using Newtonsoft.Json;

namespace ObneLio.Licensing
{
    // demo-enforcement.spec.md §4.2 + §5.3 — the marker's limits block and the effective limits per the
    // table in §4.2. Internal only, like everything licensing here.

    /// <summary>
    /// The guardrail class of a demo project (the "obnelio-demo/1" marker's limits block, spec §4.2).
    /// A missing field falls back to the OLDEST marker shape's built-in cap (<see cref="Effective"/>);
    /// a present-but-larger value is clamped DOWN to those caps (spec §5.3).
    /// </summary>
    internal sealed class DemoLimits
    {
        /// <summary>
        /// Every limit is nullable so that an absent JSON member stays null and can be told apart
        /// from an explicit 0, which blocks that category entirely.
        /// </summary>
        [JsonProperty("plcs")]          public int? Plcs;
        [JsonProperty("devices")]       public int? Devices;
        [JsonProperty("blocks")]        public int? Blocks;
        [JsonProperty("foreignBlocks")] public int? ForeignBlocks;
        [JsonProperty("types")]         public int? Types;
        [JsonProperty("foreignTypes")]  public int? ForeignTypes;
        [JsonProperty("tags")]          public int? Tags;
        [JsonProperty("hmiScreens")]    public int? HmiScreens;

        /// <summary>The oldest shape's fixed guardrails (spec §4.3 — these values must not change).</summary>
        public static readonly DemoLimits HardCaps = new DemoLimits {
            Plcs = 1, Devices = 3, Blocks = 40, ForeignBlocks = 8,
            Types = 10, ForeignTypes = 5, Tags = 60, HmiScreens = 3
        };

        /// <summary>Spec §4.2 "Effective limits" + §5.3 clamp: the marker's value where present,
        /// the oldest-shape cap where absent (and the oldest shape itself has no marker limits),
        /// never above that cap.</summary>
        public static DemoLimits Effective(DemoLimits marker)
        {
            var c = HardCaps;
            // A null marker limits block is treated as all fields absent, so the result is exactly
            // the hard caps.
            var m = marker ?? new DemoLimits();
            return new DemoLimits {
                Plcs           = Cap(m.Plcs, c.Plcs.Value),
                Devices        = Cap(m.Devices, c.Devices.Value),
                Blocks         = Cap(m.Blocks, c.Blocks.Value),
                ForeignBlocks  = Cap(m.ForeignBlocks, c.ForeignBlocks.Value),
                Types          = Cap(m.Types, c.Types.Value),
                ForeignTypes   = Cap(m.ForeignTypes, c.ForeignTypes.Value),
                Tags           = Cap(m.Tags, c.Tags.Value),
                HmiScreens     = Cap(m.HmiScreens, c.HmiScreens.Value)
            };
        }

        internal static int Cap(int? marker, int cap) {
            // Absent means the cap itself; a present value is clamped into 0..cap, so a marker
            // saying 500 blocks gets 40 and a negative value gets 0.
            return marker == null ? cap : Math.Max(0, Math.Min(marker.Value, cap));
        }
    }
}
