using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// Descriptive story of an actual run: the process values are recorded
    /// at a regular and uniform interval. It holds the ENTIRE story, in the measurement cadence
    /// (points and trends are drawn from it at a consistent interval).
    /// The time is always the VIRTUAL time: for a fast run, the sample points
    /// coincide with the simulated phase time. Not thread-safe.
    /// </summary>
    internal sealed class Trajectory
    {
        public double IntervalMs;
        public int MaxSamples;
        private readonly List<double> _t = new List<double>();
        private readonly Dictionary<string, List<double>> _v =
            new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        private double _lastT = double.NegativeInfinity;

        public Trajectory(double intervalMs = 1000.0, int maxSamples = 100000)
        {
            IntervalMs = intervalMs;
            // The limit is at least 100 samples, whatever is passed in.
            MaxSamples = System.Math.Max(100, maxSamples);
        }

        public int Count { get { return _t.Count; } }
        public IEnumerable<string> Names { get { return _v.Keys; } }

        public void Clear()
        {
            _t.Clear();
            _v.Clear();
            _lastT = double.NegativeInfinity;
        }

        /// <summary> Whether it is worth checking the signals: is the reporting interval over. </summary>
        public bool Due(double tMs)
        {
            // The 1e-9 allows for accumulated floating-point error in tMs, so a sample exactly one
            // interval later is still due.
            return tMs - _lastT >= IntervalMs - 1e-9;
        }

        /// <summary> Records a line if the reporting interval is over (or force = true). </summary>
        public bool Record(double tMs, IDictionary<string, double> values, bool force = false)
        {
            if (!force && tMs - _lastT < IntervalMs - 1e-9)
            {
                return false;
            }
            // A forced record also moves _lastT, so the next regular sample is counted from this
            // one.
            _lastT = tMs;
            int i = _t.Count;
            _t.Add(tMs);
            foreach (var kv in values)
            {
                List<double> col;
                if (!_v.TryGetValue(kv.Key, out col))
                {
                    col = new List<double>(i + 16);
                    // A signal that first appears later is back-filled with NaN, so every column
                    // has one entry per time.
                    for (int k = 0; k < i; k++) { col.Add(double.NaN); } // a new signal → NaN for the earlier lines
                    _v[kv.Key] = col;
                }
                col.Add(kv.Value);
            }
            // Keys that are missing in the line are also given a gap (so that the columns remain aligned).
            foreach (var col in _v.Values)
            {
                // Every column gets exactly one value per line; Series skips the NaN gaps.
                if (col.Count < _t.Count) { col.Add(double.NaN); }
            }
            if (_t.Count > MaxSamples)
            {
                // Exceeding MaxSamples halves the count, so memory stays bounded while the full
                // time span is kept.
                Thin();
            }
            return true;
        }

        /// <summary> Thinning: every second line is dropped (the last one is kept), the interval is doubled → the story stays uniform. </summary>
        private void Thin()
        {
            Func<List<double>, List<double>> half = (List<double> l) =>
                l.Where((x, i) => i % 2 == 0 || i == l.Count - 1).ToList();
            var t = half(_t);
            _t.Clear();
            _t.AddRange(t);
            foreach (var k in _v.Keys.ToList())
            {
                var c = half(_v[k]);
                _v[k].Clear();
                _v[k].AddRange(c);
            }
            IntervalMs *= 2.0;
        }

        public bool Has(string name) { return _v.ContainsKey(name); }
        public IReadOnlyList<double> Times { get { return _t; } }

        public IReadOnlyList<double> Values(string name)
        {
            List<double> col;
            // Returns null for an unknown name, whereas Series returns an empty list.
            return _v.TryGetValue(name, out col) ? col : null;
        }

        /// <summary> A signal line within a time window [fromMs, toMs]. </summary>
        public List<Sample> Series(string name, double fromMs = double.NegativeInfinity, double toMs = double.PositiveInfinity)
        {
            var r = new List<Sample>();
            List<double> col;
            if (!_v.TryGetValue(name, out col))
            {
                return r;
            }
            for (int i = 0; i < _t.Count; i++)
            {
                if (_t[i] >= fromMs - 1e-9 && _t[i] <= toMs + 1e-9 && !double.IsNaN(col[i]))
                {
                    r.Add(new Sample(_t[i], col[i]));
                }
            }
            return r;
        }

        /// <summary> As JSON: thinned to about maxPoints points. </summary>
        public object ToJson(IEnumerable<string> names = null, int maxPoints = 200)
        {
            var sel = (names ?? _v.Keys).Where(_v.ContainsKey).ToList();
            // Example: 1000 points with maxPoints 200 gives step 5; the last point is always
            // included.
            int step = Math.Max(1, (int)Math.Ceiling(_t.Count / (double)Math.Max(1, maxPoints)));
            var times = Enumerable.Range(0, _t.Count).Where(i => i % step == 0 || i == _t.Count - 1).ToList();
            return new
            {
                times = times.Select(i => Math.Round(_t[i], 1)).ToList(),
                series = sel.ToDictionary(n => n, n => times.Select(i => Math.Round(_v[n][i], 3)).ToList())
            };
        }
    }

    internal struct Sample
    {
        public readonly double T;
        public readonly double V;

        public Sample(double t, double v)
        {
            T = t;
            V = v;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1})", T, V);
        }
    }
}
