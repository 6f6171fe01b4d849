using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// The more meaningful "present?" condition: not only "becomes TRUE" but also
    /// measurable values and bands: value = 0 (e.g. flow), value = 1.3 ± 0.05, in [min, max].
    /// In the criterion items the content IS the condition:
    ///   "expect": true
    ///   "expect": 0
    ///   "expect": { "min": 7.0, "max": 10.5 }  → band (min and/or max)
    ///   "expect": { "value": 1.3, "tolerance": 0.02 }
    /// </summary>
    internal sealed class ValueCondition
    {
        public double? Min;      // measured value ≥ min
        public double? Max;      // measured value ≤ max
        public double? Value;    // measured value ≈ value (absolute tolerance)
        public double Tolerance; // for Value
        public bool? Bool;       // signal high / signal low
        public string Text;      // readable form, for the report

        public static ValueCondition Parse(JToken t, double defaultTolerance = 0.0, string where = "condition")
        {
            var c = new ValueCondition { Tolerance = defaultTolerance };
            var o = t as JObject;
            if (o != null)
            {
                if (o["min"] != null) { c.Min = Block.Num(o["min"], where + ".min"); }
                if (o["max"] != null) { c.Max = Block.Num(o["max"], where + ".max"); }
                if (o["value"] != null)
                {
                    // A boolean "value" makes an on/off condition instead of a numeric one.
                    if (o["value"].Type == JTokenType.Boolean) { c.Bool = (bool)o["value"]; }
                    else { c.Value = Block.Num(o["value"], where + ".value"); }
                }
                if (o["tolerance"] != null) { c.Tolerance = Block.Num(o["tolerance"], where + ".tolerance"); }
                // A tolerance alone is not a condition.
                if (c.Min == null && c.Max == null && c.Value == null && c.Bool == null)
                {
                    throw new PlantModelException(where + ": needs value, min or max.");
                }
            }
            else if (t != null && t.Type == JTokenType.Boolean)
            {
                c.Bool = (bool)t;
            }
            else if (t != null && t.Type == JTokenType.String &&
                     (((string)t).Trim().ToLowerInvariant() == "true" || ((string)t).Trim().ToLowerInvariant() == "false"))
            {
                c.Bool = ((string)t).Trim().ToLowerInvariant() == "true";
            }
            else
            {
                c.Value = Block.Num(t, where);
            }
            c.Text = c.Describe();
            return c;
        }

        public bool Test(double v)
        {
            // NaN, such as a failed read or a gap, never meets any condition.
            if (double.IsNaN(v))
            {
                return false;
            }
            // Precedence is Bool, then Value, then the Min/Max band; an object with both value and
            // min tests only the value.
            if (Bool != null)
            {
                // A value above 0.5 counts as high, so 1 and true both match TRUE.
                return (v > 0.5) == Bool.Value;
            }
            if (Value != null)
            {
                // The minimum tolerance is relative, 1e-9 of the value's magnitude (at least
                // 1e-9), so tolerance 0 still matches an exact value despite rounding.
                return System.Math.Abs(v - Value.Value) <= System.Math.Max(Tolerance, 1e-9 * System.Math.Max(1.0, System.Math.Abs(Value.Value)));
            }
            return (Min == null || v >= Min.Value - 1e-12) && (Max == null || v <= Max.Value + 1e-12);
        }

        private string Describe()
        {
            var inv = CultureInfo.InvariantCulture;
            if (Bool != null)
            {
                return Bool.Value ? "TRUE" : "FALSE";
            }
            if (Value != null)
            {
                return "= " + Value.Value.ToString(inv) + (Tolerance > 0 ? " ± " + Tolerance.ToString(inv) : "");
            }
            return "in [" + (Min == null ? "-inf" : Min.Value.ToString(inv)) + ", "
                 + (Max == null ? "+inf" : Max.Value.ToString(inv)) + "]";
        }
    }
}
