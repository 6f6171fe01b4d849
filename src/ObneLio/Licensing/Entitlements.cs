using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Licensing
{
  // License evaluation inputs: license.lic in the license dir, else the trial (trial-clock.dat in the license dir, mirrored to HKCU), else Free.

  internal static class MachineId
  {
    /// <summary>
    /// Only the volume serial is read; the name and file-system buffers are passed as null with
    /// size 0.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool GetVolumeInformation(
        string rootPath, System.Text.StringBuilder volumeName, int volumeNameSize,
        out uint serialNumber, out uint maxComponentLength, out uint flags,
        System.Text.StringBuilder fsName, int fsNameSize);

    private static string _cached;

    public static string Get()
    {
      // Cached for the process lifetime, so later registry or volume changes are not seen until
      // restart.
      if (_cached != null) return _cached;
      string guid = "";
      try
      {
        // The 64-bit view is opened explicitly so a 32-bit process reads the same MachineGuid as a
        // 64-bit one.
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey crypto = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
          // A missing key or value leaves the GUID empty, and the ID then rests on the volume
          // serial alone.
          guid = crypto == null ? "" : (crypto.GetValue("MachineGuid") as string ?? "");
        }
      }
      catch { }

      // If the call fails or throws, the serial stays 0 and is formatted as "00000000".
      uint vol = 0;
      try
      {
        uint maxComp, flags;
        GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory), null, 0, out vol, out maxComp, out flags, null, 0);
      }
      catch { }

      // The material joins the trimmed lowercase GUID and the 8-digit uppercase hex serial with
      // "|", so GUID case and surrounding whitespace do not change the ID.
      return _cached = Format(guid.Trim().ToLowerInvariant() + "|" + vol.ToString("X8"));
    }

    // SHA-256("TiaMcp-machine-v1|" + lower(trim(MachineGuid)) + "|" + hex8(volume serial)) -> first 10 bytes hex -> "xxxx-xxxx-xxxx-xxxx-xxxx".
    public static string Format(string material)
    {
      byte[] hash;
      using (var sha = System.Security.Cryptography.SHA256.Create())
        hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("TiaMcp-machine-v1|" + material));
      // 10 bytes give 20 hex characters, which split into five groups of four.
      string hex = BitConverter.ToString(hash, 0, 10).Replace("-", "");
      return string.Join("-", System.Linq.Enumerable.Select(
          System.Linq.Enumerable.Range(0, 5), i => hex.Substring(i * 4, 4)));
    }
  }

  // Anti-clock-rollback memory for trial activations only (licenses carry their own expiry). Registry + file; the evaluation takes the MAX of what it reads.
  internal interface ITrialClockStore
  {
    IEnumerable<string> ReadAll();
    void WriteAll(string value);
  }

  /// <summary>
  /// Every read and write swallows errors, so an unreadable or unwritable store acts as an empty
  /// one rather than blocking evaluation.
  /// </summary>
  internal sealed class DefaultTrialClockStore : ITrialClockStore
  {
    const string RegPath = @"Software\ObneLio\Licensing";
    static string FilePath { get { return Path.Combine(LicensePaths.LicenseDir, "trial-clock.dat"); } }

    // a license-dir override never touches the shared registry state.
    static bool UseRegistry
    {
      get { return string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OBNELIO_LICENSE_DIR")); }
    }

    public IEnumerable<string> ReadAll()
    {
      var result = new List<string>();
      if (UseRegistry)
      {
        try
        {
          using (var root = Registry.CurrentUser.OpenSubKey(RegPath))
          {
            string v = root == null ? null : root.GetValue("TrialClock") as string;
            // An empty registry value is skipped rather than added as a blank entry.
            if (v != null && v.Length > 0) result.Add(v);
          }
        }
        catch { }
      }
      try
      {
        // Trimmed so a trailing newline from hand editing still parses.
        if (File.Exists(FilePath)) result.Add(File.ReadAllText(FilePath).Trim());
      }
      catch { }
      return result;
    }

    public void WriteAll(string value)
    {
      if (UseRegistry)
      {
        try
        {
          using (var root = Registry.CurrentUser.CreateSubKey(RegPath))
          {
            if (root != null) root.SetValue("TrialClock", value);
          }
        }
        catch { }
      }
      try
      {
        // The license directory may not exist yet on first write.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllText(FilePath, value);
      }
      catch { }
    }
  }

  internal static class TrialClock
  {
    // small clock corrections within this window aren't treated as a rollback.
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(2);

    // Returns null if the trial clock is fine (possibly recording usage, which also extends the high-water mark the rollback check tests against)
    // or a human-readable reason the trial must not be used right now.
    public static string Check(ITrialClockStore store, string licenseId, DateTime nowUtc, bool advance)
    {
      // The high-water mark is the newest valid timestamp for this license ID across all stores,
      // so deleting one copy does not reset it.
      DateTime hwm = DateTime.MinValue;
      bool any = false;
      foreach (string raw in store.ReadAll())
      {
        var parts = (raw ?? "").Trim().Split('|');
        // Entries written for another trial license ID are ignored; starting a new trial begins
        // with no high-water mark.
        if (parts.Length != 2 || parts[0] != licenseId) continue;
        long ticks;
        if (!long.TryParse(parts[1], out ticks)) continue;
        // Out-of-range ticks would make the DateTime constructor throw, so such entries are
        // dropped instead.
        if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) continue;
        DateTime t = new DateTime(ticks, DateTimeKind.Utc);
        if (!any || t > hwm) hwm = t;
        any = true;
      }
      // only back off when the clock is WELL behind the high-water mark
      if (any && nowUtc < hwm - RollbackTolerance)
      {
        // Example: with a high-water mark at 12:00, a clock reading 10:30 is still within the
        // two-hour tolerance, while 09:59 is refused.
        return "the system clock was set back (now " + nowUtc.ToString("yyyy-MM-dd HH:mm") + " UTC, ObneLio already ran at " +
            hwm.ToString("yyyy-MM-dd HH:mm") + " UTC); the demo trial is suspended until the clock is correct";
      }
      // monotonic high-water mark
      if (advance && (!any || nowUtc > hwm)) store.WriteAll(licenseId + "|" + nowUtc.Ticks);
      return null;
    }
  }

  // Removes trial state left behind by earlier versions (trial.dat and the HKCU "Trial" values).
  internal static class LegacyTrial
  {
    public const string FileName = "trial.dat";

    public static List<string> Cleanup(string licenseDir, bool registry)
    {
      var removed = new List<string>();
      try
      {
        // A null directory falls back to the default location, not the environment override.
        string file = Path.Combine(licenseDir ?? LicensePaths.DefaultDir, FileName);
        if (File.Exists(file))
        {
          File.Delete(file);
          removed.Add(file);
        }
      }
      catch { }
      if (!registry) return removed;
      foreach (string keyPath in new[] { @"Software\ObneLio\Licensing", @"Software\TiaMcp\Licensing" })
      {
        try
        {
          using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, true))
          {
            if (key != null && key.GetValue("Trial") != null)
            {
              // Both key paths are checked, and each deleted value is reported with its full HKCU
              // path.
              key.DeleteValue("Trial", false);
              removed.Add(@"HKCU\" + keyPath + @"\Trial");
            }
          }
        }
        catch { }
      }
      return removed;
    }
  }

  internal static class LicensePaths
  {
    public static string DefaultDir { get { return Path.Combine(AppPaths.LocalDataDir, "license"); } }

    // env override (tests/dev/support) wins over the default location
    public static string LicenseDir
    {
      get
      {
        string env = Environment.GetEnvironmentVariable("OBNELIO_LICENSE_DIR");
        // The trimmed value is used as given; no check is made that the directory exists.
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        return DefaultDir;
      }
    }

    public static string LicenseFilePath { get { return Path.Combine(LicenseDir, "license.lic"); } }
  }
}
