/*
 * Records operating state changes of PLCSIM instances by subscribing to their
 * OnOperatingStateChanged event through reflection. Attach builds a compiled delegate of the
 * event's own handler type that forwards the five event arguments, boxed to object, into OnEvent.
 * OnEvent turns them into a PlcsimTransition and passes it to Record. Record keeps a capped
 * transition log and a separate capped queue of step-freeze timestamps, both guarded by _gate,
 * which Since and FreezeStepsSince read. The static Analyze turns one transition and the instance
 * settings into explanatory notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace ObneLio
{
    /// <summary>
    /// Records operating state transitions of PLCSIM CPU instances through the
    /// OnOperatingStateChanged event. The event handler type is found through
    /// reflection and a handler with a matching argument list is built with
    /// Expression.Lambda.
    /// </summary>
    internal sealed class PlcsimStateWatch
    {
        private readonly object _gate = new object();
        private readonly List<PlcsimTransition> _log = new List<PlcsimTransition>();
        /// <summary>
        /// Keyed by object identity, so instances that override Equals or GetHashCode are still
        /// told apart.
        /// </summary>
        private readonly HashSet<object> _attached = new HashSet<object>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Once the log grows past this, the oldest entries are trimmed in one block: 501 entries
        /// with Capacity 500 gives RemoveRange(0, 1).
        /// </summary>
        public int Capacity = 500;

        // Step freezes are not transitions: kept as timestamps only, never in the log.
        private readonly Queue<DateTime> _freezeSteps = new Queue<DateTime>();
        public int FreezeCapacity = 200000;

        /// <summary>Subscribes to the event of an instance; safe to call repeatedly.</summary>
        public bool Attach(object instance, string name)
        {
            if (instance == null) return false;
            // Only this check holds the lock; the reflection and compile work below runs outside
            // it.
            lock (_gate) { if (_attached.Contains(instance)) return true; }
            // If the concrete type does not expose the event, the implemented interfaces are
            // searched and the first match is used.
            var ev = instance.GetType().GetEvent("OnOperatingStateChanged") ?? instance.GetType().GetInterfaces()
                .Select(i => i.GetEvent("OnOperatingStateChanged")).FirstOrDefault(e => e != null);
            if (ev == null) return false;
            var invoke = ev.EventHandlerType.GetMethod("Invoke");
            var ps = invoke.GetParameters();
            // Only five-parameter handlers are supported, matching OnEvent's five object
            // parameters after the name; anything else returns false without subscribing.
            if (ps.Length != 5) return false;
            var args = ps.Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var method = typeof(PlcsimStateWatch).GetMethod("OnEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            var bodyArgs = new List<Expression> { Expression.Constant(name ?? "?") };
            // Each argument is converted to object, which boxes value types such as DateTime, so
            // it fits OnEvent's signature.
            bodyArgs.AddRange(args.Select(p => Expression.Convert(p, typeof(object))));
            var body = Expression.Call(Expression.Constant(this), method, bodyArgs);
            // The lambda is built with the event's exact delegate type, because AddEventHandler
            // needs that type, not a generic Action.
            var handler = Expression.Lambda(ev.EventHandlerType, body, args).Compile();
            ev.AddEventHandler(instance, handler);
            lock (_gate) { _attached.Add(instance); }
            return true;
        }

        private void OnEvent(string name, object inst, object code, object time, object from, object to)
        {
            // Any exception while building or recording is swallowed, so it never reaches the code
            // that raised the event.
            try
            {
                // PlcTime becomes DateTime.MinValue when the time argument is not a DateTime;
                // SeenUtc is the local receipt time that Since filters on.
                var t = new PlcsimTransition { Instance = name, ErrorCode = code?.ToString(), PlcTime = time is DateTime d ? d : DateTime.MinValue,
                                               From = from?.ToString(), To = to?.ToString(), SeenUtc = DateTime.UtcNow };
                Record(t);
            }
            catch { }
        }

        internal void Record(PlcsimTransition t)
        {
            lock (_gate)
            {
                // Step freezes are kept only as timestamps, capped at FreezeCapacity by dropping
                // the oldest.
                if (t.IsStepFreeze) { _freezeSteps.Enqueue(t.SeenUtc);
                    while (_freezeSteps.Count > FreezeCapacity) _freezeSteps.Dequeue();
                    return; }
                _log.Add(t); if (_log.Count > Capacity) _log.RemoveRange(0, _log.Count - Capacity);
            }
            // Logging happens after the lock is released, so Log.Write never runs while _gate is
            // held.
            if (t.IsUnexpectedStop) Log.Write("PLCSIM: " + t + " (unexpected stop)");
        }

        /// <summary>
        /// Returns a new list built under the lock, so callers can enumerate it while events keep
        /// arriving.
        /// </summary>
        public List<PlcsimTransition> Since(DateTime utc) { lock (_gate) return _log.Where(t => t.SeenUtc >= utc).ToList(); }
        public int FreezeStepsSince(DateTime utc) { lock (_gate) return _freezeSteps.Count(t => t >= utc); }

        /// <summary>Interprets the recorded transitions together with the instance settings.</summary>
        public static List<string> Analyze(PlcsimTransition t, PlcsimSettings s)
        {
            var notes = new List<string>();
            // An error code note is added only when the code is non-empty and not "OK".
            if (t != null && !string.IsNullOrEmpty(t.ErrorCode) && t.ErrorCode != "OK")
                notes.Add("PLCSIM reported error code " + t.ErrorCode + " with the state change.");
            // Null settings are replaced with defaults so the checks below can read properties
            // directly.
            if (s == null) s = new PlcsimSettings();
            // The cycle time is quoted only when MaxCycleMs is set and Monitoring is "Downloaded".
            // This note and the final one are always added, so the result has at least two
            // entries.
            notes.Add("Most likely: the maximum cycle time" + (s.MaxCycleMs.HasValue && s.Monitoring == "Downloaded" ? " (" + Ms(s.MaxCycleMs) + ")" : "") +
                " was exceeded and the program has no OB80 (Time error interrupt), so the CPU went to STOP. This was the cause of every STOP of the measured 1214C G2 instance, also once at scale 1 without any API client (a short stall of the virtual machine is enough). Add an OB80 to the simulation program and/or raise the maximum cycle time of the simulated CPU.");
            // The 1.0001 threshold treats a scale of 1 as unscaled.
            if (s.Scale.HasValue && s.Scale > 1.0001)
                notes.Add("Scaled virtual time (ScaleFactor " + s.Scale.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "): the real execution time counts " + s.Scale.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) +
                    " times. Measured: scale 20-40 ran without STOP, 60-100 raised the time error even with cycle time monitoring Ignored, and PLCSIM executed the STOP when the scale went back to 1.");
            // Example: MinCycleMs 100 and MaxCycleMs 100 with Monitoring "Specified" satisfies 100
            // >= 100, so the note is added.
            if (s.Mode != null && s.Mode.StartsWith("SingleStep_C") && s.Mode.EndsWith("T") && s.MinCycleMs.HasValue && s.MaxCycleMs.HasValue && (s.Monitoring == "Downloaded" || s.Monitoring == "Specified") && s.MinCycleMs >= s.MaxCycleMs)
                notes.Add("Operating mode " + s.Mode + " with a virtual cycle of " + Ms(s.MinCycleMs) + " while the cycle time watchdog (" + s.Monitoring + ") allows only " + Ms(s.MaxCycleMs) + ": every cycle is a time error. Set the monitoring to Ignored for such tests.");
            if (s.Mode != null && s.Mode != "Default")
                notes.Add("The instance is in operating mode " + s.Mode + " (single step / time-span synchronised), probably left by an aborted test: switching such an instance back to Default after a long pause can count the pause as one cycle.");
            // A null Monitoring value is treated the same as "Downloaded".
            if (s.Monitoring == "Downloaded" || s.Monitoring == null)
                notes.Add("Otherwise: cycle time exceeded on a loaded host (PLCSIM shares the CPU cores with TIA Portal), a missing error OB (OB80 time error, OB82 diagnostic, OB83 pull/plug, OB86 rack failure, OB121/OB122 programming/IO access error), or a STOP requested by another client of the same instance.");
            notes.Add("The exact cause is in the CPU diagnostic buffer (TIA Portal > Online & diagnostics > Diagnostic buffer); the PLCSIM Advanced API does not expose it.");
            return notes;
        }
        /// <summary>
        /// Formats to at most one decimal with invariant culture: 12.34 gives "12.3 ms" and null
        /// gives "?".
        /// </summary>
        private static string Ms(double? v) => v.HasValue ? v.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " ms" : "?";

        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => x == y;
            /// <summary>
            /// Uses the runtime identity hash rather than any overridden GetHashCode, which is
            /// consistent with the reference comparison in Equals.
            /// </summary>
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
