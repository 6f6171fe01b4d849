using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance
{
    /// <summary>
    /// Audit log of everything ObneLio did through its own tools: one JSON line per event in
    /// audit-YYYY-MM.jsonl in %LOCALAPPDATA%\ObneLio\audit (filenames are UTC).
    ///
    /// TAMPER-EVIDENT CHAIN: each record gets
    ///   seq  - 1,2,3,... over the whole log (continues across the monthly files).
    ///   prev - SHA256 (lowercase hex, of the record's exact line bytes) of the previous record in the chain.
    ///          The first record's prev is 64 zeros (the genesis value below).
    /// Editing, removing or reordering a record breaks the chain, and Verify() finds it. A small sidecar
    /// (audit.head in the same folder) carries the seq/hash of the last record, so verification also notices
    /// records removed from the END of the log. The log is the ground truth; audit.head is a hint beside it.
    ///
    /// CONCURRENCY: several processes can append at once. An append therefore takes a global named mutex
    /// shared by all of them, so the seq/prev bookkeeping is never raced. Append throws when a record cannot
    /// be written; TryAppend reports it through ErrorSink and returns false so the caller carries on.
    /// Files are opened with read/write/delete sharing so other processes are never blocked.
    /// </summary>
    internal sealed class AuditLog
    {
        /// <summary>"prev" of the first record in a log.</summary>
        public const string Genesis = "0000000000000000000000000000000000000000000000000000000000000000";

        public const string HeadFileName = "audit.head";

        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffZ",
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        public AuditLog(string dir)
        {
            // Normalised to a full path so that different spellings of the same folder give the
            // same mutex name below.
            Dir = Path.GetFullPath(dir);
            // The upper-cased folder is hashed so that processes naming the folder in different
            // case share one mutex. The name stays short and free of backslashes, and the Local\
            // prefix scopes it to the session.
            _mutexName = "Local\\ObneLio.Audit." + Sha256Hex(Encoding.UTF8.GetBytes(Dir.ToUpperInvariant())).Substring(0, 16);
        }

        /// <summary>The audit folder: OBNELIO_AUDIT_DIR if set, otherwise %LOCALAPPDATA%\ObneLio\audit.</summary>
        public static string DefaultDir
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("OBNELIO_AUDIT_DIR");
                // A whitespace-only variable counts as unset. A set value is trimmed but not made
                // absolute here; the constructor does that.
                return string.IsNullOrWhiteSpace(env) ? Path.Combine(AppPaths.LocalDataDir, "audit") : env.Trim();
            }
        }

        public string Dir { get; }

        public static string FileNameFor(DateTime utc)
        {
            // Named from the record's UTC timestamp. A record stamped 2024-03-31T23:30Z lands in
            // audit-2024-03.jsonl whatever the local date is.
            return "audit-" + utc.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".jsonl";
        }

        /// <summary>SHA256 of the given bytes as lowercase hex.</summary>
        public static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(data);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>The chain hash of one record line: SHA256 of the line's bytes (without the trailing newline).</summary>
        public static string LineHash(string line)
        {
            return Sha256Hex(Encoding.UTF8.GetBytes(line));
        }

        public IEnumerable<string> Files()
        {
            if (!Directory.Exists(Dir)) return Enumerable.Empty<string>();
            // The yyyy-MM names sort chronologically as plain strings, so this order is the chain
            // order that Verify and ReadTail rely on.
            return Directory.GetFiles(Dir, FilePattern).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Logs an event without throwing; a failure is reported through ErrorSink and returns false.</summary>
        public bool TryAppend(AuditRecord r)
        {
            try
            {
                Append(r);
                return true;
            }
            catch (Exception ex)
            {
                // ErrorSink is host code. An exception from it is swallowed so that TryAppend
                // keeps its no-throw promise.
                try { ErrorSink("Audit log: could not write record for " + r?.Tool + ": " + ex.Message); } catch { }
                return false;
            }
        }

        public void Append(AuditRecord r)
        {
            if (r == null) throw new ArgumentNullException("r");
            // A default timestamp means "now". Any other kind is converted to UTC, so the file
            // name and the serialised "Z" time agree.
            bool stampNow = r.Ts == default(DateTime);
            if (!stampNow) r.Ts = r.Ts.ToUniversalTime();
            Directory.CreateDirectory(Dir);
            WithLock(delegate
            {
                // "Now" is taken under the lock, so records land in the files in the order of
                // their timestamps.
                if (stampNow) r.Ts = DateTime.UtcNow;
                // Seq and prev must be read inside the lock. Another process may have appended
                // since this one last looked.
                var tail = ReadTail();
                r.Seq = tail.seq + 1;
                r.Prev = tail.hash;
                string line = JsonConvert.SerializeObject(r, JsonSettings);
                string file = Path.Combine(Dir, FileNameFor(r.Ts));
                using (var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    // The hash covers exactly these line bytes without the newline, in UTF-8
                    // without a BOM, matching LineHash and what ReadLastLine gets back.
                    byte[] data = new UTF8Encoding(false).GetBytes(line + "\n");
                    fs.Write(data, 0, data.Length);
                    // Flushed to disk before the head is moved, so audit.head never points past a
                    // record that could be lost.
                    fs.Flush(true);
                }
                // The head is written after the record. A crash between the two leaves the head
                // one record behind, and Verify then reports a mismatch.
                WriteHead(r.Seq, LineHash(line), Path.GetFileName(file));
            });
        }

        // ---------------- chain access (always under the global lock) ----------------

        private void WithLock(Action action)
        {
            using (var mutex = new Mutex(false, _mutexName))
            {
                bool held = false;
                try
                {
                    // Waits at most 10 seconds and then fails rather than blocking a tool call
                    // indefinitely.
                    try { held = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { held = true; } // previous owner died; the tail is re-read under the lock anyway
                    if (!held) throw new TimeoutException("audit log is locked by another process");
                    action();
                }
                finally { if (held) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>The seq/hash of the last record in the whole log (the genesis values when there is none).</summary>
        private (long seq, string hash) ReadTail()
        {
            string last = LastLine();
            if (last == null) return (0, Genesis);
            long seq = 0;
            // An unparsable last line still gives its hash as prev, but seq restarts from 0.
            // Verify then reports the seq gap.
            try { seq = JObject.Parse(last)["seq"]?.Value<long>() ?? 0; } catch { }
            // The hash is of the line exactly as stored, not a re-serialisation. Re-serialising
            // could reorder or reformat fields.
            return (seq, LineHash(last));
        }

        private string LastLine()
        {
            foreach (string file in Files().Reverse())
            {
                string l = ReadLastLine(file);
                if (l != null) return l;
            }
            return null;
        }

        /// <summary>The last non-blank line of a file, reading only its tail (audit files are small, but never assume).</summary>
        private static string ReadLastLine(string file)
        {
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (fs.Length == 0) return null;
                // Reads at most 256 KiB. A last line longer than that would be returned cut off,
                // so its hash would differ.
                int toRead = (int)Math.Min(fs.Length, 256 * 1024);
                fs.Seek(-toRead, SeekOrigin.End);
                var buf = new byte[toRead];
                int read = 0;
                while (read < toRead)
                {
                    int n = fs.Read(buf, read, toRead - read);
                    if (n <= 0) break;
                    read += n;
                }
                string text = new UTF8Encoding(false).GetString(buf, 0, read);
                // Blank pieces are dropped, including the empty piece after the trailing newline.
                List<string> lines = text.Split('\n').Where(l => l.Trim().Length > 0).ToList();
                return lines.Count == 0 ? null : lines[lines.Count - 1].TrimEnd('\r');
            }
        }

        private void WriteHead(long seq, string hash, string file)
        {
            string path = Path.Combine(Dir, HeadFileName);
            string tmp = path + ".tmp";
            // The head is written to a temp file and then swapped in, so a reader never sees a
            // half-written audit.head.
            File.WriteAllText(tmp, new JObject { ["seq"] = seq, ["hash"] = hash, ["file"] = file }.ToString(Formatting.None), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        private readonly string _mutexName;
        private const string FilePattern = "audit-*.jsonl";

        // ---------------- verification ----------------

        public AuditVerifyResult Verify(int maxProblems = 50)
        {
            var res = new AuditVerifyResult();
            Action<string> problem = delegate (string msg)
            {
                // One extra entry marks truncation. After that, further problems are dropped
                // silently.
                if (res.Problems.Count < maxProblems) res.Problems.Add(msg);
                else if (res.Problems.Count == maxProblems) res.Problems.Add("... more problems not listed");
            };

            string prevHash = Genesis;      // expected "prev" of the next record
            long prevSeq = 0;
            bool first = true;
            foreach (string file in Files())
            {
                res.Files++;
                string fname = Path.GetFileName(file);
                int lineNo = 0;
                foreach (string rawLine in ReadLinesShared(file))
                {
                    lineNo++;
                    string line = rawLine.TrimEnd('\r');
                    if (line.Trim().Length == 0) { problem(fname + " line " + lineNo + ": empty line"); continue; }
                    AuditRecord rec;
                    try { rec = JsonConvert.DeserializeObject<AuditRecord>(line, JsonSettings); }
                    catch (Exception ex) { problem(fname + " line " + lineNo + ": not a valid record (" + ex.Message + ")"); prevHash = LineHash(line); continue; }

                    if (first)
                    {
                        res.FirstSeq = rec.Seq;
                        // A log whose first record is not seq 1 with genesis prev has lost its
                        // start. Deleting whole old monthly files is caught this way.
                        if (rec.Seq != 1 || rec.Prev != Genesis)
                            problem(fname + " line " + lineNo + ": the log starts at seq " + rec.Seq + " - earlier records (or files) were removed");
                    }
                    else
                    {
                        if (rec.Seq != prevSeq + 1)
                            problem(fname + " line " + lineNo + ": seq " + rec.Seq + " follows " + prevSeq + " - records were removed, inserted or reordered");
                        // The comparison ignores case, although stored hashes are always
                        // lowercase.
                        if (!string.Equals(rec.Prev, prevHash, StringComparison.OrdinalIgnoreCase))
                            problem(fname + " line " + lineNo + " (seq " + rec.Seq + "): prev hash does not match the previous record - the previous record was changed or removed");
                    }
                    first = false;
                    prevSeq = rec.Seq;
                    prevHash = LineHash(line);
                    res.Records++;
                }
            }
            res.LastSeq = prevSeq;
            // LastHash stays null for an empty log so that callers do not mistake the genesis
            // value for a record.
            res.LastHash = res.Records > 0 ? prevHash : null;

            string headPath = Path.Combine(Dir, HeadFileName);
            if (File.Exists(headPath))
            {
                try
                {
                    var head = JObject.Parse(File.ReadAllText(headPath));
                    res.HeadChecked = true;
                    // A missing seq becomes -1, which can never equal a real last seq, so a head
                    // without seq is always reported.
                    long headSeq = (long?)head["seq"] ?? -1;
                    string headHash = head["hash"]?.Value<string>();
                    // With no records, the hash comparison is against itself, so only the seq is
                    // checked. Head seq 0 then matches an empty log.
                    if (headSeq != prevSeq || !string.Equals(headHash, res.Records > 0 ? prevHash : headHash, StringComparison.OrdinalIgnoreCase))
                        problem("audit.head says the last record is seq " + headSeq + " but the log ends at seq " + prevSeq +
                                " - records at the end were removed or changed (or audit.head was edited)");
                }
                catch (Exception ex) { problem("audit.head is damaged: " + ex.Message); }
            }
            else if (res.Records > 0) problem("audit.head is missing - the end of the log cannot be checked (records at the end may have been removed)");

            res.Ok = res.Problems.Count == 0;
            return res;
        }

        private static IEnumerable<string> ReadLinesShared(string file)
        {
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs, new UTF8Encoding(false)))
            {
                string line;
                while ((line = sr.ReadLine()) != null) yield return line;
            }
        }

        // ---------------- reading ----------------

        /// <summary>Records matching the filter, newest first (so Take(n) gives the most recent ones).</summary>
        public IEnumerable<AuditRecord> Query(AuditFilter filter = null)
        {
            filter = filter ?? new AuditFilter();
            foreach (string file in Files().Reverse())
            {
                if (!MonthOverlaps(file, filter)) continue;
                var batch = new List<AuditRecord>();
                foreach (string raw in ReadLinesShared(file))
                {
                    string line = raw.TrimEnd('\r');
                    if (line.Trim().Length == 0) continue;
                    AuditRecord rec;
                    try { rec = JsonConvert.DeserializeObject<AuditRecord>(line, JsonSettings); }
                    catch { continue; }
                    if (rec == null) continue;
                    if (!filter.Matches(rec, line)) continue;
                    batch.Add(rec);
                }
                // Each file is read oldest first and reversed here. Together with the reversed
                // file order, this yields newest first over the whole log.
                for (int i = batch.Count - 1; i >= 0; i--) yield return batch[i];
            }
        }

        private static bool MonthOverlaps(string file, AuditFilter f)
        {
            // A file the pattern matched but this stricter regex does not is always included
            // rather than skipped.
            Match m = Regex.Match(Path.GetFileName(file), @"audit-(\d{4})-(\d{2})\.jsonl$", RegexOptions.IgnoreCase);
            if (!m.Success) return true;
            var monthStart = new DateTime(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime monthEnd = monthStart.AddMonths(1);
            // The months are half-open [start, end). FromUtc exactly at the next month's start
            // excludes the file.
            if (f.FromUtc.HasValue && f.FromUtc.Value >= monthEnd) return false;
            if (f.ToUtc.HasValue && f.ToUtc.Value < monthStart) return false;
            return true;
        }

        // ---------------- export ----------------

        /// <summary>Writes the matching records to a CSV (';'-separated, UTF-8 BOM so Excel opens it) or JSON file. Returns the record count.</summary>
        public int Export(string path, string format, AuditFilter filter = null)
        {
            List<AuditRecord> records = Query(filter).Reverse().ToList(); // chronological in the file
            format = (format ?? "").Trim().ToLowerInvariant();
            // With no format given, the extension decides. Anything other than .json becomes CSV.
            if (format.Length == 0) format = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "json" : "csv";
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            if (format == "json")
            {
                // A round trip through the same serializer settings, so the export has the same
                // field names and time format as the log lines.
                var arr = new JArray(records.Select(r => JObject.Parse(JsonConvert.SerializeObject(r, JsonSettings))));
                File.WriteAllText(path, arr.ToString(Formatting.Indented), new UTF8Encoding(false));
            }
            else if (format == "csv")
            {
                var sb = new StringBuilder();
                sb.Append("seq;time_utc;client;transport;tool;kind;group;result;message;duration_ms;project;objects;policy;approval;args;prev\r\n");
                foreach (AuditRecord r in records)
                {
                    sb.Append(string.Join(";", new[]
                    {
                        r.Seq.ToString(CultureInfo.InvariantCulture), r.Ts.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                        r.Client, r.Transport, r.Tool, r.Kind, r.Group, r.Result, r.Message,
                        r.DurationMs.ToString(CultureInfo.InvariantCulture), r.Project,
                        r.Objects == null ? "" : string.Join(", ", r.Objects),
                        r.Policy, r.Approval,
                        r.Args?.ToString(Formatting.None) ?? "", r.Prev
                    }.Select(Csv)));
                    sb.Append("\r\n");
                }
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true)); // BOM for Excel
            }
            else throw new ArgumentException("format must be csv or json.");
            return records.Count;
        }

        /// <summary>CSV field; a leading =,+,-,@ is prefixed with ' so a string cannot trigger spreadsheet formula injection in Excel.</summary>
        private static string Csv(string s)
        {
            s = s ?? "";
            // The quote is added before quoting, so a value like "=A1;x" becomes "'=A1;x" inside
            // quotes.
            if (s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0) s = "'" + s;
            if (s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Called by TryAppend when writing an audit record fails. Defaults to doing nothing; the host can
        /// wire it to its status output.
        /// </summary>
        public static Action<string> ErrorSink = delegate { };
    }
}
