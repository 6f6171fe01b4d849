using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ObneLio
{
    /// <summary>
    /// Writes timestamped lines to %LOCALAPPDATA%\ObneLio\logs, so a server can be followed in any
    /// editor, tail -f or find/grep, even after TIA Portal has closed or crashed.
    ///
    /// Rotation: a new file per day (obnelio-yyyy-MM-dd.log), and inside of a day a new file once
    /// the size limit is hit. Old files are deleted after RetainDays, and the whole folder is kept
    /// below MaxTotalBytes by deleting the oldest files first. The current file is never deleted,
    /// even when the limits are exceeded.
    ///
    /// Safety: logging never throws. Lines that cannot be written to the file are dropped (stderr
    /// still has them), and a log folder that cannot be created disables the file output.
    /// </summary>
    internal static class Log
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Null disables file output; stderr still receives every line.
        /// </summary>
        private static string _file;         // current day and part
        private static string _day;          // yyyy-MM-dd of the current day
        private static int _part;            // 0, 1, 2, ... within one day

        /// <summary>Folder for the log files.</summary>
        public static string Dir { get; private set; } = DefaultDir;

        /// <summary>%LOCALAPPDATA%\ObneLio\logs, or null when it cannot be determined.</summary>
        public static string DefaultDir
        {
            get
            {
                try { return Path.Combine(AppPaths.LocalDataDir, "logs"); }
                catch { return null; }
            }
        }

        /// <summary>Path of the file currently written to (null before Init or when disabled).</summary>
        public static string CurrentFile { get { lock (Gate) return _file; } }

        /// <summary>
        /// Size limits are checked before each write, so a file can exceed its limit by one line.
        /// </summary>
        public static long MaxFileBytes = 20L * 1024 * 1024;
        public static long MaxTotalBytes = 200L * 1024 * 1024;
        public static int RetainDays = 30;

        /// <summary>Sets the log folder and opens the first file. Called once at startup; a failure
        /// disables the file output but is never thrown (the log is a log, not a requirement).</summary>
        public static void Init() { Init(DefaultDir); }

        /// <summary>Same as <see cref="Init()"/>, with an explicit log folder.</summary>
        internal static void Init(string dir)
        {
            lock (Gate)
            {
                try
                {
                    Dir = dir;
                    Directory.CreateDirectory(Dir);
                    _day = null;
                    _file = null;
                    // _day was cleared first so Roll starts fresh and continues in the first part
                    // of today that is under the limit.
                    Roll(DateTime.Now);
                }
                catch { _file = null; }
            }
        }

        public static void Write(string message)
        {
            var now = DateTime.Now;
            var line = "[" + now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message;
            lock (Gate)
            {
                try { Console.Error.WriteLine(line); }
                catch { }
                if (_file == null) return;
                try
                {
                    // A date change restarts at part 0, and Roll then prunes old files. A size
                    // overflow only moves to the next part and does not prune.
                    if (_day != now.ToString("yyyy-MM-dd")) Roll(now);
                    else
                    {
                        var current = new FileInfo(_file);
                        if (current != null && current.Exists && current.Length >= MaxFileBytes)
                        {
                            _part++;
                            _file = FileFor(_day, _part);
                        }
                    }
                    File.AppendAllText(_file, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { } // logging never throws, even when the disk is full or the file is locked
            }
        }

        // <date>.log, <date>.1.log, <date>.2.log ... (first file without a part number)
        private static string FileFor(string day, int part)
        {
            return Path.Combine(Dir, "obnelio-" + day + (part > 0 ? "." + part : "") + ".log");
        }

        // Called with the global gate held: switches to the file of the new day (or to a free part of
        // it when it already holds the maximum size), then prunes the folder.
        private static void Roll(DateTime now)
        {
            _day = now.ToString("yyyy-MM-dd");
            _part = 0;
            _file = FileFor(_day, 0);
            // After a restart, writing continues in today's first part below the limit rather than
            // always opening a new part.
            while (File.Exists(_file) && new FileInfo(_file).Length >= MaxFileBytes)
                _file = FileFor(_day, ++_part);
            try { Prune(Dir, now, _file); } catch { }
        }

        // keep == the file the server is writing to: never deleted, even when it is the oldest.
        internal static void Prune(string dir, DateTime now, string keep)
        {
            // Ordered oldest first by write time, so the size pass below deletes the oldest files
            // first.
            var files = new DirectoryInfo(dir).GetFiles("obnelio-*.log").OrderBy(f => f.LastWriteTime).ToList();
            foreach (var f in files.Where(f => f.LastWriteTime < now.AddDays(-RetainDays)).ToList())
                if (!string.Equals(f.FullName, keep, StringComparison.OrdinalIgnoreCase))
                    try { f.Delete(); files.Remove(f); } catch { }
            var total = files.Sum(f => f.Length);
            foreach (var f in files)
            {
                if (total <= MaxTotalBytes) break;
                if (string.Equals(f.FullName, keep, StringComparison.OrdinalIgnoreCase)) continue;
                // The size is read before the delete. A file that cannot be deleted still counts
                // toward the total.
                try { var size = f.Length; f.Delete(); total -= size; } catch { }
            }
        }
    }
}
