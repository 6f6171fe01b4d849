/*
 * Turns the on-disk license file into an effective entitlement, and installs new license text.
 * LicenseManager.Evaluate verifies the file, runs the trial clock check for trial licenses, and
 * fills a LicenseState with source, tier, expiry and modules. On any failure it falls back to the
 * Free modules and adds a message. LicenseState compares a caller-supplied time with
 * ValidUntilUtc, so an expired activation drops to Free without re-evaluating. Install verifies
 * text and swaps it in through a temporary file; Import reads a path and delegates to Install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Licensing
{
  // ----- Evaluation -------------------------------------------

  internal sealed class LicenseState
  {
    public LicenseTier Tier; public string Source; public DateTime? ValidUntilUtc; public string MachineId; public string LicenseFile;
    public LicenseData License;
    public HashSet<string> Modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public List<string> Messages = new List<string>();
    /// <summary>
    /// True only while the source is a trial and its window is still open; an expired trial reports
    /// false even though Source stays "trial".
    /// </summary>
    public bool IsTrialAt(DateTime nowUtc) { return Source == "trial" && TierAt(nowUtc) == LicenseTier.Trial; }

    public HashSet<string> ModulesAt(DateTime nowUtc)
    {
      // Expiry is inclusive: at exactly ValidUntilUtc the Free set is returned. That Free set is a
      // fresh copy, while the unexpired branch returns the live Modules set itself.
      if (ValidUntilUtc.HasValue && nowUtc >= ValidUntilUtc.Value)
        return new HashSet<string>(LicenseTiers.TierModules[LicenseTier.Free], StringComparer.OrdinalIgnoreCase);
      return Modules;
    }

    // The effective tier right now — a time-limited activation runs Free once its window lapses, without needing a refresh.
    public LicenseTier TierAt(DateTime nowUtc)
    {
      return ValidUntilUtc.HasValue && nowUtc >= ValidUntilUtc.Value ? LicenseTier.Free : Tier;
    }

    public bool Allows(string module, DateTime nowUtc) { return LicenseTiers.Unrestricted.Contains(module, StringComparer.OrdinalIgnoreCase) || ModulesAt(nowUtc).Contains(module); }

    public string Describe(DateTime nowUtc)
    {
      LicenseTier tierNow = TierAt(nowUtc);
      // Requiring tierNow == Tier separates active licenses from lapsed ones: an expired paid
      // license falls through to the final plain Free line.
      if (Source == "license" && tierNow == Tier)
        return Tier.ToString() + " license " + (License == null ? null : License.LicenseId) + " (" + (License == null ? null : License.Customer) + ")" +
            (ValidUntilUtc.HasValue ? ", valid until " + (License == null ? null : License.Expires) : ", perpetual");
      if (Source == "trial" && tierNow == Tier)
      {
        TimeSpan left = ValidUntilUtc.Value - nowUtc;
        // Hours come from the floored total and minutes from the remainder component, so 25.5
        // hours left prints "25 h 30 min"; Math.Max keeps negative values from printing.
        return "Demo trial (full Pro on the ObneLio demo projects; Free + read-only analysis on your own projects), " +
            Math.Max(0, (int)Math.Floor(left.TotalHours)) + " h " + Math.Max(0, left.Minutes) + " min left (ends " + ValidUntilUtc.Value.ToString("yyyy-MM-dd HH:mm") + " UTC)";
      }
      if (Source == "trial") return "Free (the demo trial ended on " + (ValidUntilUtc == null ? null : ValidUntilUtc.Value.ToString("yyyy-MM-dd HH:mm")) + " UTC)";
      return "Free" + (Messages.Count > 0 ? " (" + String.Join("; ", Messages) + ")" : "");
    }
  }

  internal static class LicenseManager
  {
    /// <summary>
    /// recordClock lets the trial clock advance its high-water mark. The optional arguments replace
    /// the machine id, license path, clock store and key for tests, and are resolved on each call.
    /// </summary>
    public static LicenseState Evaluate(DateTime nowUtc, bool recordClock, ITrialClockStore clockStore = null, string machineId = null, string licenseFile = null, byte[] publicKey = null)
    {
      // tests pass explicit inputs; the default instance follows the current environment (overrides read at call time, not at class init).
      machineId = machineId ?? MachineId.Get();
      licenseFile = licenseFile ?? LicensePaths.LicenseFilePath;
      IEnumerable<byte[]> trusted = publicKey == null ? VendorKey.TrustedBlobs : new[] { publicKey };
      var state = new LicenseState { MachineId = machineId, LicenseFile = licenseFile, Source = "free", Tier = LicenseTier.Free };

      if (System.IO.File.Exists(licenseFile))
      {
        string text = null;
        try { text = System.IO.File.ReadAllText(licenseFile); }
        catch (Exception e) { state.Messages.Add("license file not readable: " + e.Message); }
        if (text != null)
        {
          var c = LicenseFile.Verify(text, trusted, machineId, nowUtc);
          string clockFault = null;
          // Only valid trial licenses consult the clock store; a clock fault makes an otherwise
          // valid trial fall back to Free.
          if (c.Valid && c.Data.IsTrial) clockFault = TrialClock.Check(clockStore ?? new DefaultTrialClockStore(), c.Data.LicenseId, nowUtc, recordClock);
          if (c.Valid && clockFault == null)
          {
            LicenseTier tier;
            LicenseTiers.TryParseTier(c.Data.Tier, out tier);
            state.Source = c.Data.IsTrial ? "trial" : "license";
            state.Tier = tier; state.License = c.Data; state.ValidUntilUtc = c.Data.ValidUntilUtc;
            // Modules are the tier's set plus, for non-trial licenses only, any extra modules the
            // license lists.
            foreach (string m in LicenseTiers.TierModules[tier]) state.Modules.Add(m);
            // trial activations must not smuggle extra modules — only licensed modules are grantable
            if (!c.Data.IsTrial) foreach (string m in c.Data.Modules ?? new List<string>()) state.Modules.Add(m);
            return state;
          }
          // A clock fault message replaces the verifier's reason, since the license itself
          // verified.
          state.Messages.Add(clockFault ?? "license file " + licenseFile + ": " + c.Reason);
          if (c.Data != null && c.Data.IsTrial) state.License = c.Data;
        }
      }
      else state.Messages.Add("no license file");

      // Every path that does not return early, including an unreadable or rejected file, ends with
      // the Free module set.
      foreach (string m in LicenseTiers.TierModules[LicenseTier.Free]) state.Modules.Add(m);
      return state;
    }

    // Manual import: read the .lic, refuse invalid ones, then atomically install into the standard location.
    public static LicenseData Import(string sourcePath, DateTime nowUtc, string machineId = null)
    {
      machineId = machineId ?? MachineId.Get();
      if (!System.IO.File.Exists(sourcePath)) throw new System.IO.FileNotFoundException("License file not found: " + sourcePath);
      return Install(System.IO.File.ReadAllText(sourcePath), nowUtc, machineId, "imported");
    }

    // Atomically install a .lic envelope (verified first) — `import` and the online refresh/activate paths all land through here.
    public static LicenseData Install(string text, DateTime nowUtc, string machineId = null, string verb = "installed")
    {
      machineId = machineId ?? MachineId.Get();
      // Always checks against VendorKey.TrustedBlobs, because Evaluate's publicKey override does
      // not apply here. An invalid license throws before any file is touched.
      var c = LicenseFile.Verify(text, VendorKey.TrustedBlobs, machineId, nowUtc);
      if (!c.Valid) throw new InvalidOperationException("License not " + verb + ": " + c.Reason);
      System.IO.Directory.CreateDirectory(LicensePaths.LicenseDir);
      string dest = LicensePaths.LicenseFilePath;
      // The text goes to a .new file first. File.Replace then swaps it in and keeps the previous
      // license as .bak, while a first install simply moves it.
      string tmp = dest + ".new";
      System.IO.File.WriteAllText(tmp, text);
      if (System.IO.File.Exists(dest)) System.IO.File.Replace(tmp, dest, dest + ".bak");
      else System.IO.File.Move(tmp, dest);
      return c.Data;
    }
  }
}
