/*
 * Registers the tia_license tool and answers its calls by dispatching on action to the licence
 * manager or the online licensing calls. Every call first takes a single UTC timestamp, so the
 * action and the licence state described afterwards use the same instant. Each online result is
 * paired with a fresh description of the licence from LicenseAt, so the caller sees the state
 * after the change. Status also reads the saved activation record, if there is one.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.Licensing;

namespace ObneLio
{
    /// <summary>The licence tool: status, licence file import and the online activation through the licence server.</summary>
    internal sealed partial class TiaTools
    {
        private void AddLicenseTools()
        {
            // The schema string lists the six accepted actions; path, key, email and code are each
            // used by only some of them.
            Add("tia_license", "core", "Licence of this machine. action=status (tier, modules, machine ID, online activation); import (path of a .lic file); " +
                "activate (key TMCP-XXXX-XXXX-XXXX-XXXX); refresh (a fresh licence for the activated key); deactivate (unlink the key from this machine); " +
                "trial (email: the server sends a code; email + code, or a TRIAL- code alone: starts the demo trial).",
                "{action:{type:'string',enum:['status','import','activate','refresh','deactivate','trial']},path:{type:'string'},key:{type:'string'},email:{type:'string'},code:{type:'string'}}",
                License);
        }

        private object License(JObject a)
        {
            // With no action the call is a read-only status query.
            string action = Str(a, "action") ?? "status";
            // Taken once, so the action and the state described after it are judged at the same
            // instant, for example around a licence expiry.
            DateTime now = DateTime.UtcNow;
            switch (action)
            {
                case "status":
                    return LicenseStatus(now);
                case "import":
                    string path = Str(a, "path") ?? throw new ArgumentException("path is required for action=import.");
                    LicenseData d = LicenseManager.Import(path, now);
                    // The reported state comes from LicenseAt(now) after the import, not from d,
                    // so it shows the licence now in effect.
                    return "Licence " + d.LicenseId + " imported. Now: " + LicenseAt(now).Describe(now) + ".";
                case "activate":
                    return Online(OnlineLicensing.Activate(Str(a, "key"), now), now);
                case "refresh":
                    return Online(OnlineLicensing.Refresh(now, true), now);
                case "deactivate":
                    return OnlineLicensing.Deactivate(now);
                case "trial":
                    string email = Str(a, "email"), code = Str(a, "code");
                    // A code takes precedence: with a code the trial starts, and email may be
                    // null, which covers a TRIAL- code given alone. With only an email a code is
                    // requested. With neither the call fails.
                    if (code != null) return Online(OnlineLicensing.TrialStart(email, code, now), now);
                    if (email == null) throw new ArgumentException("email (to request a code) or code is required for action=trial.");
                    return OnlineLicensing.TrialRequestCode(email);
                default:
                    throw new ArgumentException("action must be status, import, activate, refresh, deactivate or trial.");
            }
        }

        /// <summary>
        /// The activation block is null when no activation record is saved, and its key is masked
        /// before it is returned.
        /// </summary>
        private object LicenseStatus(DateTime now)
        {
            LicenseState l = LicenseAt(now);
            ActivationInfo act = ActivationInfo.Load();
            return new
            {
                license = l.Describe(now),
                tier = l.TierAt(now).ToString(),
                machineId = l.MachineId,
                modules = l.ModulesAt(now).OrderBy(m => m),
                licenseFile = l.LicenseFile,
                activation = act == null ? null : new
                {
                    key = ActivationInfo.Mask(act.Key), server = act.Server,
                    lastRefreshOk = act.LastRefreshOkUtc, lastError = act.LastError,
                },
            };
        }

        /// <summary>
        /// Activations read like "2 of 3" only when the server reported a maximum above zero;
        /// otherwise the field is null.
        /// </summary>
        private object Online(OnlineResult r, DateTime now)
        {
            return new
            {
                installed = r.Installed,
                note = r.Note,
                license = LicenseAt(now).Describe(now),
                activations = r.ActivationsMax > 0 ? r.ActivationsUsed + " of " + r.ActivationsMax : null,
            };
        }
    }
}
