using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.TestSuites
{
    /// A problem found in a suite's static check.
    internal sealed class SuiteProblem
    {
        public string Severity;
        public string Where;      // matrix, group[...], test[...]
        public string Message;
        public SuiteProblem(string severity, string where, string message) { Severity = severity; Where = where; Message = message; }
        public override string ToString() { return Severity + " at " + Where + ": " + Message; }
    }

    /// A scaling rule: eng_value * factor + offset = raw_value.
    internal sealed class ScalingRule
    {
        public string Pattern;
        public Regex Rx;
        public double Factor = 1, Offset = 0;
        public bool Round = true;
        public string Unit, Description;
        public double ToRaw(double eng) { return eng * Factor + Offset; }
        public double ToEng(double raw) { return (raw - Offset) / Factor; }
        public bool Matches(string tag) { return Rx.IsMatch(tag); }

        public static Regex Wildcard(string pattern)
        {
            // Only * and ? are wildcards. Everything else is escaped and matched literally against
            // the whole tag, ignoring case, so "TT*" matches "tt101" but not "xTT1".
            return new Regex("^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                             RegexOptions.IgnoreCase);
        }
    }

    /// How one channel's value is read in engineering units.
    internal sealed class EngInfo
    {
        public double Value;
        public double? Tolerance;
        public string Unit;
        public string Rule;    // description of the rule that matched, for the report
    }

    /// A step after the matrix has been applied.
    internal sealed class ExpandedStep
    {
        public JObject Step;        // the plain action
        public string Kind;
        public string Origin;
        public string Name { get { return (string)Step["name"]; } }
        public Dictionary<string, EngInfo> Eng; // engineering values on this step's channels
    }

    internal sealed class ExpandedTest
    {
        public string Id;          // unique inside the suite
        public string BaseId;
        public string Name;
        public string Description;
        public Dictionary<string, JToken> Matrix;

        public List<string> Requirements = new List<string>();
        public List<string> Tags = new List<string>();
        public bool ExpectFail;
        public string ExpectFailReason, ExpectFailAt;
        public string NotApplicable;
        public double TimeoutS;
        public double? CycleTimeMs;   // test-level cycle time
        public bool StopOnFail;
        public List<ExpandedStep> Steps = new List<ExpandedStep>();
        public List<string> Trace = new List<string>();
        public bool UseModel = true;

        /// How much PLC time the steps may take: every timing primitive's declared time
        /// is a worst-case bound, so the model is stepped through the whole bound.
        /// Sum of the delays and windows, plus a cycle per counted cycle.
        public double MaxVirtualMs(double cycleMs)
        {
            // The sum is a worst-case bound rather than an expected time. A step with wait_ms "2s"
            // and within_cycles 5 at a 10 ms cycle adds 2000 + 50 = 2050 ms.
            double ms = 0;
            foreach (var es in Steps)
            {
                var s = es.Step;
                if (s["wait_ms"] != null) ms += SuiteDuration.Ms(s["wait_ms"]);
                // Cycle counts are turned into time with the caller's cycle time, so the bound
                // grows when the cycle is slower.
                if (s["wait_cycles"] != null) ms += (double)s["wait_cycles"] * cycleMs;
                if (s["within_ms"] != null) ms += SuiteDuration.Ms(s["within_ms"]);
                if (s["within_cycles"] != null) ms += (double)s["within_cycles"] * cycleMs;
                if (s["during_ms"] != null) ms += SuiteDuration.Ms(s["during_ms"]);
            }
            return ms;
        }
    }
    /// '30s', '5m', '250ms' or a plain number of milliseconds.
    internal static class SuiteDuration
    {
        /// <summary>
        /// The pattern has no sign, exponent or comma, so "-5s", "1e3" and "1,5s" are rejected. An
        /// empty string is rejected too, because one digit is required.
        /// </summary>
        private static readonly Regex Rx = new Regex(@"^\s*([0-9]+(?:\.[0-9]+)?)\s*(ms|s|sec|m|min|h)?\s*$", RegexOptions.IgnoreCase);

        public static bool TryMs(JToken v, out double ms)
        {
            ms = 0;
            if (v == null) return false;
            // A negative number is rejected. The string form cannot be negative at all, because
            // the pattern has no sign.
            if (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) { ms = (double)v; return ms >= 0; }
            if (v.Type != JTokenType.String) return false;
            var m = Rx.Match((string)v);
            if (!m.Success) return false;
            double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // "m" means minutes, not milliseconds. For example "5m" gives 300000 ms and "250ms"
            // gives 250 ms.
            switch ((m.Groups[2].Value ?? "").ToLowerInvariant())
            {
                case "ms": case "": ms = n; break;
                case "sec": case "s": ms = n * 1000; break;
                case "min": case "m": ms = n * 60000; break;
                case "h": ms = n * 3600000; break;
            }
            return true;
        }

        public static double Ms(JToken v)
        {
            double ms;
            // This is the throwing form of TryMs, for fields that must hold a duration.
            if (!TryMs(v, out ms)) throw new ArgumentException("'" + v + "' is not a duration (ms number or e.g. \"30s\", \"5min\").");
            return ms;
        }
    }
}
