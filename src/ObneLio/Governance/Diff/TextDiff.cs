/*
 * Computes line-level differences between two texts and renders them as unified-diff bodies. Text
 * is split into normalized lines, and Lines runs the generic Diff over whitespace-normalized
 * copies, turning each op back into a numbered line that carries the caller's original text. Diff
 * strips the common prefix and suffix, runs a Myers search on the middle, and has each change run
 * reordered as deletions then insertions. Hunks groups changed lines with surrounding context, and
 * Unified prints each hunk's header and its prefixed lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObneLio.Governance.Diff {

    /// <summary>Minimal line-diff engine — enough for unified patches.</summary>
    internal static class TextDiff {

        /// <summary>Split text into lines (\n normalized, one trailing newline dropped).
        /// A leading byte-order mark is stripped — UI text fields otherwise show it as a stray character.</summary>
        public static string[] SplitLines(string text) {
            if (string.IsNullOrEmpty(text)) return new string[0];
            // "\r\n" must be replaced before lone '\r', or each CRLF would become two newlines and
            // add an empty line; TrimStart drops every leading BOM, not just one.
            text = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
            // Only one trailing newline is dropped, so "a\r\nb\r\n" gives ["a","b"] but "a\n\n"
            // gives ["a",""].
            if (text.EndsWith("\n")) text = text.Substring(0, text.Length - 1);
            return text.Split('\n');
        }

        public static List<DiffLine> Lines(string oldText, string newText, bool ignoreTrailingWhitespace = true) {
            return Lines(SplitLines(oldText), SplitLines(newText), ignoreTrailingWhitespace);
        }

        public static List<DiffLine> Lines(IList<string> a, IList<string> b, bool ignoreTrailingWhitespace = true) {
            // Only the trimmed copies are compared; the emitted Text comes from the untrimmed a
            // and b, and a context line takes the new side's text.
            Func<string, string> norm = ignoreTrailingWhitespace ? (s => (s ?? "").TrimEnd()) : (Func<string, string>)(s => s ?? "");
            var aa = a.Select(norm).ToArray();
            var bb = b.Select(norm).ToArray();
            var ops = Diff(aa, bb, StringComparer.Ordinal);
            var result = new List<DiffLine>(ops.Count);
            // ai and bi walk a and b in step with the ops: ' ' advances both, '-' only a, '+' only
            // b; numbers are 1-based, and the side a line lacks stays unset.
            int ai = 0, bi = 0;
            foreach (var op in ops) {
                if (op == ' ') {
                    result.Add(new DiffLine { Op = ' ', OldNo = ai + 1, NewNo = bi + 1, Text = b[bi] });
                    ai++; bi++;
                } else if (op == '-') {
                    result.Add(new DiffLine { Op = '-', OldNo = ai + 1, Text = a[ai] });
                    ai++;
                } else {
                    result.Add(new DiffLine { Op = '+', NewNo = bi + 1, Text = b[bi] });
                    bi++;
                }
            }
            return result;
        }

        // ------------------------------------------------------------------
        // Myers diff: returns an op string of ' ', '-', '+' describing how to
        // turn a into b. Common prefix/suffix are stripped first; the inner
        // search is O(ND) in the number of differing lines.
        // ------------------------------------------------------------------

        public static List<char> Diff<T>(IList<T> a, IList<T> b, IEqualityComparer<T> eq = null) {
            if (eq == null) eq = EqualityComparer<T>.Default;
            int n = a.Count, m = b.Count;

            // common prefix, common suffix
            int pre = 0;
            while (pre < n && pre < m && eq.Equals(a[pre], b[pre])) pre++;
            // The suffix scan is capped at n-pre and m-pre so it never reuses prefix lines; for
            // a=[x,y,x] and b=[x,x], pre=1 and suf=1, leaving [y] against nothing, which gives " -
            // ".
            int suf = 0;
            while (suf < n - pre && suf < m - pre && eq.Equals(a[n - 1 - suf], b[m - 1 - suf])) suf++;

            var ops = new List<char>(n + m);
            for (int i = 0; i < pre; i++) ops.Add(' ');
            ops.AddRange(Myers(a, pre, n - suf, b, pre, m - suf, eq));
            for (int i = 0; i < suf; i++) ops.Add(' ');
            return ops;
        }

        private static List<char> Myers<T>(IList<T> a, int a0, int a1, IList<T> b, int b0, int b1, IEqualityComparer<T> eq) {
            int N = a1 - a0, M = b1 - b0;
            var ops = new List<char>();
            if (N == 0) { for (int i = 0; i < M; i++) ops.Add('+'); return ops; }
            if (M == 0) { for (int i = 0; i < N; i++) ops.Add('-'); return ops; }

            // v holds, per diagonal k = x - y, the furthest x reached; offset shifts k from
            // -max..max to a valid index, and the extra slot allows k+1 when k=max.
            int max = N + M, offset = max;
            var v = new int[2 * max + 2];
            var trace = new List<int[]>();
            int foundD = -1;
            for (int d = 0; d <= max; d++) {
                // The snapshot is taken before phase d runs, so trace[d] keeps the endpoints of
                // phase d-1 that backtracking needs.
                trace.Add((int[])v.Clone());
                for (int k = -d; k <= d; k += 2) {
                    // Step down from diagonal k+1 (an insertion, x unchanged) or right from k-1 (a
                    // deletion, x+1), whichever already reaches further.
                    int x = (k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]))
                        ? v[offset + k + 1] : v[offset + k - 1] + 1;
                    int y = x - k;
                    // Follow matching lines diagonally at no cost.
                    while (x < N && y < M && eq.Equals(a[a0 + x], b[b0 + y])) { x++; y++; }
                    v[offset + k] = x;
                    if (x >= N && y >= M) { foundD = d; break; }
                }
                if (foundD >= 0) break;

                // memory guard: fall back to a wholesale replacement for oversized diffs
                if ((long)trace.Count * (2L * max + 2L) > 40000000L) {
                    ops.Clear();
                    for (int i = 0; i < N; i++) ops.Add('-');
                    for (int i = 0; i < M; i++) ops.Add('+');
                    return ops;
                }
            }

            // backtrack
            var rev = new List<char>();
            // Backtracking starts at the end point (N,M) and replays the forward choices in
            // reverse.
            int px = N, py = M;
            for (int d = foundD; d > 0; d--) {
                int[] prev = trace[d];          // v as of the start of phase d
                int k = px - py;
                // The forward pass's choice is recomputed from the snapshot to find the diagonal
                // this phase came from.
                int prevK = (k == -d || (k != d && prev[offset + k - 1] < prev[offset + k + 1])) ? k + 1 : k - 1;
                int startX = prev[offset + prevK];
                int startY = startX - prevK;
                while (px > startX && py > startY) { rev.Add(' '); px--; py--; }   // diagonal
                // If x is already back at the start point, the step was vertical, meaning an
                // insertion.
                if (px == startX) { rev.Add('+'); py--; }                          // insert
                else { rev.Add('-'); px--; }                                       // delete
            }
            // Phase 0 is a pure diagonal from the origin.
            while (px > 0 && py > 0) { rev.Add(' '); px--; py--; }
            rev.Reverse();
            return Normalize(rev);
        }

        // Reorder each change run as '-' block then '+' block (git style).
        private static List<char> Normalize(List<char> ops) {
            var res = new List<char>(ops.Count);
            int i = 0;
            while (i < ops.Count) {
                if (ops[i] == ' ') { res.Add(' '); i++; continue; }
                int dels = 0, ins = 0;
                while (i < ops.Count && ops[i] != ' ') { if (ops[i] == '-') dels++; else ins++; i++; }
                for (int k = 0; k < dels; k++) res.Add('-');
                for (int k = 0; k < ins; k++) res.Add('+');
            }
            return res;
        }

        /// <summary>
        /// Changes whose context windows touch or overlap share a hunk; with context 3, changes at
        /// 2 and 9 merge because 9-3 &lt;= 5+1, while a change at 10 starts a new hunk.
        /// </summary>
        public static List<DiffHunk> Hunks(List<DiffLine> lines, int context = 3) {
            var hunks = new List<DiffHunk>();
            var changeIdx = new List<int>();
            for (int i = 0; i < lines.Count; i++) if (lines[i].Op != ' ') changeIdx.Add(i);
            if (changeIdx.Count == 0) return hunks;

            int start = Math.Max(0, changeIdx[0] - context);
            int end = Math.Min(lines.Count - 1, changeIdx[0] + context);
            foreach (int ci in changeIdx.Skip(1)) {
                if (ci - context <= end + 1) {
                    end = Math.Min(lines.Count - 1, ci + context);
                } else {
                    hunks.Add(MakeHunk(lines, start, end));
                    start = Math.Max(0, ci - context);
                    end = Math.Min(lines.Count - 1, ci + context);
                }
            }
            hunks.Add(MakeHunk(lines, start, end));
            return hunks;
        }

        private static DiffHunk MakeHunk(List<DiffLine> lines, int start, int end) {
            var h = new DiffHunk();
            for (int i = start; i <= end; i++) h.Lines.Add(lines[i]);
            // A hunk with no old-side line, such as a pure insertion when context is 0, takes its
            // start from the nearest earlier numbered line plus one, or 1.
            int oldStart = h.Lines.FirstOrDefault(l => l.OldNo > 0)?.OldNo ?? (PrevOld(lines, start) + 1);
            int newStart = h.Lines.FirstOrDefault(l => l.NewNo > 0)?.NewNo ?? (PrevNew(lines, start) + 1);
            h.OldStart = oldStart;
            h.NewStart = newStart;
            // Context lines count on both sides, deletions only on the old side and insertions
            // only on the new side.
            h.OldCount = h.Lines.Count(l => l.Op != '+');
            h.NewCount = h.Lines.Count(l => l.Op != '-');
            return h;
        }

        private static int PrevOld(List<DiffLine> lines, int i) {
            for (int k = i - 1; k >= 0; k--) if (lines[k].OldNo > 0) return lines[k].OldNo;
            return 0;
        }

        private static int PrevNew(List<DiffLine> lines, int i) {
            for (int k = i - 1; k >= 0; k--) if (lines[k].NewNo > 0) return lines[k].NewNo;
            return 0;
        }

        /// <summary>Unified-diff text (body lines only; no file headers).</summary>
        public static string Unified(List<DiffLine> lines, int context = 3, int maxLines = int.MaxValue) {
            var sb = new StringBuilder();
            int count = 0;
            foreach (var h in Hunks(lines, context)) {
                sb.Append(h.Header).Append('\n');
                foreach (var l in h.Lines) {
                    count++;
                    // maxLines counts body lines only, not headers; on overflow the marker is
                    // appended and output stops mid-hunk.
                    if (count > maxLines) { sb.Append("... (diff truncated)\n"); return sb.ToString(); }
                    sb.Append(l.Op).Append(l.Text).Append('\n');
                }
            }
            return sb.ToString();
        }
    }
}
