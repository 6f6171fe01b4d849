using System;
using System.Threading;

namespace ObneLio.Updates
{
    /// <summary>
    /// Glue between UpdateChecker and the rest of ObneLio: runs one passive
    /// throttled check in the background after a start delay, and exposes the
    /// result as a status payload and as one "update available" notice per session.
    /// </summary>
    internal static class UpdateNotifier
    {
        private static UpdateChecker _checker;
        private static UpdateInfo _info;       // latest successful check, else cache
        private static int _noticeShown;       // interlocked: at most one notice
        private static Thread _thread;

        public static TimeSpan StartDelay = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan Poll = TimeSpan.FromHours(6);

        public static UpdateChecker Checker
        {
            get
            {
                return _checker ?? (_checker = new UpdateChecker(
                    currentVersion: AppInfo.ShortVersion,
                    log: Log.Write));
            }
        }

        /// <summary>Newest known answer: this session's check if it succeeded, else the last good cache.</summary>
        public static UpdateInfo Info
        {
            // Any failure reading the cache yields null, so the status and notice paths see
            // "unknown" rather than an exception.
            get { if (_info != null) return _info; try { return Checker.Cached(); } catch { return null; } }
        }

        /// <summary>Start the single background thread (idempotent, no-op when disabled).</summary>
        public static void Start()
        {
            // Not locked, so Start is expected to be called from a single thread.
            if (_thread != null) return;
            var reason = Checker.DisabledReason();
            if (reason != null) { Log.Write("Update check " + reason); return; }
            // IsBackground lets the process exit without waiting on this endless loop.
            _thread = new Thread(Loop) { IsBackground = true, Name = "update check", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }

        private static void Loop()
        {
            // Delays the first check so it does not compete with add-in startup. StartDelay is
            // public and is read only once, when the thread begins.
            Thread.Sleep(StartDelay);
            while (true)
            {
                try
                {
                    var fresh = Checker.CheckIfDue();
                    // A null result (not due, or nothing new) keeps the previous answer instead of
                    // clearing it, so Info never regresses to the cache after a good check.
                    if (fresh != null) _info = fresh;
                }
                catch (Exception ex) { Log.Write("Update check failed (silent): " + ex.Message); }   // never to the user
                Thread.Sleep(Poll);
            }
        }

        /// <summary>
        /// One-shot notice text for the session, or null. The interlock ensures
        /// concurrent callers get it at most once per process.
        /// </summary>
        public static string TakeSessionNotice()
        {
            var n = Info?.Notice();
            if (n == null) return null;
            // Exchange returns the old value, so only the first caller to find a notice sees 0 and
            // gets the text. The flag is set only when a notice exists, so an early call before
            // any result does not use up the session's notice.
            return Interlocked.Exchange(ref _noticeShown, 1) == 0 ? n : null;
        }

        /// <summary>Current update status as an anonymous payload.</summary>
        public static object StatusObject()
        {
            try
            {
                var reason = Checker.DisabledReason();
                var i = Info;
                return new
                {
                    current = AppInfo.ShortVersion,
                    latest = i?.Latest,
                    updateAvailable = i != null && i.Available,
                    security = (i?.Security == true) || (i?.BelowMinimum == true) ? true : (bool?)null,
                    notice = i?.Notice(),
                    lastChecked = i?.CheckedUtc?.ToString("yyyy-MM-dd HH:mm") + (i?.CheckedUtc != null ? " UTC" : null),
                    check = reason == null ? "on (once per day)" : reason,
                };
            }
            catch (Exception ex) { return new { current = AppInfo.ShortVersion, notice = "error: " + ex.Message }; }
        }

        /// <summary>Tests only: reset process state and inject a checker.</summary>
        internal static void ResetForTests(UpdateChecker checker) { _checker = checker; _info = null; _noticeShown = 0; }
    }
}
