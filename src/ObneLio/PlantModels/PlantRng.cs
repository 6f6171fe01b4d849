/*
 * Produces a reproducible stream of 64-bit values, uniform doubles and normal samples from a
 * single seed; NextDouble and NextGaussian both draw from NextULong, so the order of calls decides
 * every later value.
 */
using System;
using ObneLio.PlantModels;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// Deterministic RNG (SplitMix64): fixed seed -> exact same noise every run.
    /// </summary>
    internal sealed class PlantRng
    {
        private ulong _state;
        /// <summary>
        /// Holds the second Box–Muller sample, which the next NextGaussian call returns without
        /// advancing the state.
        /// </summary>
        private double? _spare;

        public PlantRng(ulong seed) { _state = seed; }

        public ulong NextULong()
        {
            unchecked
            {
                ulong z = _state += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        /// <summary>Uniform in [0, 1).</summary>
        public double NextDouble() => (NextULong() >> 11) * (1.0 / 9007199254740992.0);

        public double NextGaussian()
        {
            if (_spare != null) { double s = _spare.Value; _spare = null; return s; }
            double u;
            // Rejects values of u at or near zero so that Log(u) stays finite.
            do { u = NextDouble(); }
            while (u <= 1e-300);
            double v = NextDouble();
            double r = Math.Sqrt(-2.0 * Math.Log(u));
            _spare = r * Math.Sin(2.0 * Math.PI * v);
            return r * Math.Cos(2.0 * Math.PI * v);
        }
    }
}
