using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio
{
    // Detection of PLCSIM transitions: state changes of a PLCSIM instance and
    // the settings of the dump panel.

    // ------------------------------------------------------------------
    // PLCSIM transition watch
    // ------------------------------------------------------------------

    /// <summary>
    /// One PLCSIM state transition (instance-wide, session independent), e.g.
    /// Run -> Stop with error code 0x03A0 at PLC time 12:41:07.892.
    /// </summary>
    internal sealed class PlcsimTransition
    {
        public string Instance;
        public string From;          // human name at the previous poll
        public string To;            // human name now
        public string ErrorCode;     // LastErrorCodeString, e.g. "0x03A0"
        public DateTime PlcTime;     // PLC clock (attribute PlcTime)
        public DateTime SeenUtc;     // our clock when the watcher stored the transition

        /// <summary>Leaving an active CPU state towards a stop (program fault or operator stop).</summary>
        public bool IsUnexpectedStop
        {
            get
            {
                // Freeze is not a stop, so stepping is never reported as an unexpected stop; a
                // stop from Startup counts like one from Run.
                return (From == "Run" || From == "Startup")
                    && (To == "Stop" || To == "Hold" || To == "Off" || To == "ShuttingDown");
            }
        }

        /// <summary>Step-by-step execution transitions (single cycle, no fault).</summary>
        public bool IsStepFreeze
        {
            // Covers both directions, so entering and leaving step mode each count once.
            get { return (From == "Run" && To == "Freeze") || (From == "Freeze" && To == "Run"); }
        }

        public override string ToString()
        {
            return Instance + ": " + From + " -> " + To
                + " at " + PlcTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(ErrorCode) || ErrorCode == "OK" ? "" : " (" + ErrorCode + ")");
        }
    }

    /// <summary>
    /// Dump-panel PLCSIM settings.
    /// </summary>
    internal sealed class PlcsimSettings
    {
        public string State;                 // "run" / "stop"
        public string Mode;                  // "normal" / "step" / "step_instruction"
        /// <summary>
        /// Nullable fields here mean the setting was not given; null leaves the current value
        /// unchanged.
        /// </summary>
        public double? Scale;                // clock factor
        public double? MinCycleMs;           // cycle time limitation [ms]
        public string Monitoring;            // "factory" / "monitor_only" / "always" / "horizon"
        public double? MaxCycleMs;           // monitoring horizon [ms]
    }
}
