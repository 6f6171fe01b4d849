/*
 * Runs a planned list of tests against a PLC target that advances in virtual time, one cycle per
 * call, and makes the run resumable across several invocations. Run walks the run record's cursor;
 * StartTest, ExecuteSteps and FinishTest handle one test, and ExecuteSteps dispatches each step by
 * kind, with plant and trajectory steps going to PlantStep. Every wait moves time through Advance,
 * which checks the per-test wall-clock timeout and the invocation deadline and throws private
 * signals that ExecuteSteps turns into an error step or a pause. Because the cursor, the current
 * result and the step buffers outlive a pause, a later Run continues the same step. Static helpers
 * judge values, compute verdicts and build the plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.PlantModels;

namespace ObneLio.TestSuites
{
    /// <summary>The PLC a suite runs against, driven cycle by cycle in virtual time.</summary>
    internal interface ISuiteTarget
    {
        object Read(string tag);
        /// <summary>
        /// The runner passes its allowOutputs flag as bypassScreen on every write from a set step.
        /// </summary>
        void Write(string tag, JToken value, bool bypassScreen = false);
        /// <summary>
        /// Receives the test's cycle time, which may be null. The runner calls it once per test
        /// start and pairs it with EndTest in FinishTest or Abort.
        /// </summary>
        void BeginTest(double? cycleTimeMs);
        void EndTest();
        /// <summary>
        /// Called only when the run pauses in the middle of a test.
        /// </summary>
        void Freeze();
        void Cycle();
        /// <summary>
        /// Read before and after tests and steps; only the differences are reported, so the
        /// absolute value does not matter.
        /// </summary>
        double VirtualMs { get; }
        long Cycles { get; }
    }

    /// <summary>Called at test start and end and around every cycle.</summary>
    internal interface ISuiteHook
    {
        /// <summary>
        /// An exception from any start hook ends the test before its first step, with the message
        /// in the result's Error.
        /// </summary>
        void OnTestStart(HookContext ctx);
        /// <summary>
        /// BeforeCycle and AfterCycle bracket every Cycle call made by Advance.
        /// </summary>
        void BeforeCycle(HookContext ctx);
        void AfterCycle(HookContext ctx);
        /// <summary>
        /// Runs after the verdict is set, so the hook sees the final status.
        /// </summary>
        void OnTestEnd(HookContext ctx, TestResult result);
    }

    /// <summary>A hook that also wants to know when a step has ended.</summary>
    internal interface IStepObserver { void OnStepEnd(HookContext ctx); }

    /// <summary>The suite's plant model services used by the model steps.</summary>
    internal interface ISuitePlant
    {
        bool Active { get; }
        /// <summary>
        /// The signal name arrives with the "model:" prefix already removed.
        /// </summary>
        double ReadModel(string signal);
        void ModelSet(string address, double value);
        /// <summary>
        /// Each returned string is collected into the step's "applied" array.
        /// </summary>
        string Fault(JObject fault);
        List<Sample> ModelSeries(string signal, double sinceMs);
        /// <summary>
        /// Receives the tag names a set step has just written to the PLC.
        /// </summary>
        void Invalidate(IEnumerable<string> tags);
    }

    /// <summary>Walks the plan against an <see cref="ISuiteTarget"/>, with the cursor in the
    /// run record so the engine can stop at a deadline, persist and continue later.</summary>
    internal sealed class SuiteRunner
    {
        /// <summary>
        /// Keyed by test Id with ordinal comparison; plan entries are looked up here.
        /// </summary>
        private readonly Dictionary<string, ExpandedTest> _tests;
        private readonly ISuiteTarget _target;
        private readonly RunRecord _run;
        /// <summary>
        /// Injectable clock used for every deadline, timeout and timestamp, which keeps tests of
        /// the runner deterministic.
        /// </summary>
        private readonly Func<DateTime> _now;
        private readonly List<ISuiteHook> _hooks;
        private readonly bool _allowOutputs;
        /// <summary>
        /// Set at each Run call and compared in Advance and before each test start.
        /// </summary>
        private DateTime _deadline;
        private DateTime _testWallStart; // wall clock at the last (re)start of the test
        /// <summary>
        /// This invocation's number, stamped on each StepResult so a report can show which call
        /// finished the step.
        /// </summary>
        private int _call;
        /// <summary>Called after every finished test and at the end of each invocation.</summary>
        public Action<RunRecord> Checkpoint;
        /// <summary>The authored training plant, when the suite declared one.</summary>
        public ISuitePlant Plant;

        /// <summary>
        /// Paused means the cursor still points into the plan and Run must be called again.
        /// </summary>
        public enum Outcome { Completed, Paused }

        /// <summary>Step buffers of one time budget, keyed by <c>&lt;test&gt;#&lt;step&gt;</c>.</summary>
        public Dictionary<string, StepBuffer> StepBuffers = new Dictionary<string, StepBuffer>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a rule pattern to a rule; until UseScaling is called every lookup yields null, so
        /// no engineering value is computed.
        /// </summary>
        private Func<string, ScalingRule> _ruleCache = _ => null;

        public SuiteRunner(IEnumerable<ExpandedTest> tests, ISuiteTarget target, RunRecord run,
            Func<DateTime> now = null, IEnumerable<ISuiteHook> hooks = null, bool allowOutputs = false)
        {
            // Duplicate test ids make ToDictionary throw here.
            _tests = tests.ToDictionary(t => t.Id, StringComparer.Ordinal);
            _target = target;
            _run = run;
            _now = now ?? (() => DateTime.UtcNow);
            // The hook list is copied, so later changes to the caller's sequence have no effect.
            _hooks = hooks != null ? hooks.ToList() : new List<ISuiteHook>();
            _allowOutputs = allowOutputs;
        }

        /// <summary>Runs tests until the plan is finished or <paramref name="deadline"/> passes between
        /// two processing steps; the cursor in the record tells where the next invocation continues.</summary>
        public Outcome Run(DateTime deadline)
        {
            _deadline = deadline;
            // The call counter lives in the record so numbering continues across process restarts
            // that reload it.
            _run.Calls++;
            _call = _run.Calls;
            var t0 = _now();
            try
            {
                // The cursor's TestIndex is the only loop variable; each path through the body
                // either advances it, pauses, or leaves it for FinishTest to advance.
                while (_run.Cursor.TestIndex < _run.Planned.Count)
                {
                    var cur = _run.Cursor;
                    string id = _run.Planned[cur.TestIndex];
                    // A missing test is recorded as NOT_RUN and skipped, without a checkpoint
                    // until the next test or the final one.
                    if (!_tests.TryGetValue(id, out var test))
                    {
                        // The test was planned but is no longer part of the suite.
                        _run.Tests.Add(new TestResult { Id = id, BaseId = id, Name = id, Status = "NOT_RUN", Error = "test no longer in the suite" });
                        cur.TestIndex++;
                        continue;
                    }

                    // InTest false means the test at TestIndex has not started yet; true means a
                    // previous invocation paused inside it.
                    if (!cur.InTest)
                    {
                        // Not-applicable tests never touch the target and are consumed even after
                        // the deadline, since the deadline check comes after this branch.
                        if (test.NotApplicable != null)
                        {
                            var r = NewResult(test);
                            r.Status = "N/A";
                            r.NotApplicableReason = test.NotApplicable;
                            _run.Tests.Add(r);
                            cur.TestIndex++;
                            Checkpoint?.Invoke(_run);
                            continue;
                        }
                        // The deadline is checked only before starting a test and inside Advance,
                        // so a test that needs no cycles can run past it.
                        if (_now() >= _deadline) return Pause(inTest: false);
                        StartTest(test);
                    }
                    else if (_run.Current != null) _run.Current.Calls++; // resumed after a pause

                    // The budget is wall clock spent executing this test across every (re)start.
                    _testWallStart = _now();
                    // Taken after StartTest, which may have just created the current result.
                    var live = _run.Current;
                    bool stop;
                    // ExecuteSteps returns true only when the deadline struck inside a step; an
                    // exception escaping it is kept as the test error unless one is already set,
                    // and the test is then finished normally.
                    try { stop = ExecuteSteps(test, live); }
                    catch (Exception e) { live.Error = live.Error ?? e.Message; stop = false; }
                    // Wall time accumulates per segment; Advance adds this stored total to the
                    // running segment to enforce the test timeout.
                    live.WallMs += (_now() - _testWallStart).TotalMilliseconds;
                    // The cursor and current result stay as they are, so the next Run resumes the
                    // same step.
                    if (stop) return Pause(inTest: true);
                    FinishTest(test, live);
                }
                // Reached only after every planned entry has a result.
                _run.Status = "completed";
                _run.FinishedUtc = _now();
                _run.Current = null;
                return Outcome.Completed;
            }
            finally
            {
                // The finally block runs on completion, on pause and on an escaping exception, so
                // run wall time and the final checkpoint are always recorded.
                _run.WallMs += (_now() - t0).TotalMilliseconds;
                Checkpoint?.Invoke(_run);
            }
        }

        /// <summary>Ends the run without running the rest: the running test releases the PLC,
        /// plan entries without a result become NOT_RUN.</summary>
        public void Abort(string why)
        {
            var cur = _run.Cursor;
            // Only a started test holds the PLC; a failure to release it is noted but does not
            // stop the abort.
            if (cur.InTest && _run.Current != null)
            {
                try { _target.EndTest(); } catch (Exception e) { _run.Notes.Add("releasing the PLC failed: " + e.Message); }
                _run.Current.Status = "NOT_RUN";
                _run.Current.Error = "aborted: " + why;
                _run.Current.FinishedUtc = _now();
                _run.Tests.Add(_run.Current);
                // Moves past the running test so the loop below does not add a second result for
                // it.
                cur.TestIndex++;
            }
            // Each remaining plan entry gets a NOT_RUN result; the name and requirements come from
            // the suite when the test still exists, otherwise the id stands in for the name and
            // requirements are empty.
            for (int i = cur.TestIndex; i < _run.Planned.Count; i++)
            {
                _run.Tests.Add(new TestResult
                {
                    Id = _run.Planned[i],
                    BaseId = _run.Planned[i],
                    Name = _tests.TryGetValue(_run.Planned[i], out var t) ? t.Name : _run.Planned[i],
                    Status = "NOT_RUN",
                    Error = "aborted: " + why,
                    Requirements = (t != null ? t.Requirements : null) ?? new List<string>(),
                });
            }
            // The cursor is put past the plan and out of any test, so nothing remains to resume.
            cur.TestIndex = _run.Planned.Count;
            cur.InTest = false;
            _run.Current = null;
            _run.Status = "aborted";
            _run.FinishedUtc = _now();
            Checkpoint?.Invoke(_run);
        }

        /// <summary>
        /// Only a pause inside a test freezes the target; a pause between tests leaves the PLC
        /// untouched because EndTest already ran.
        /// </summary>
        private Outcome Pause(bool inTest)
        {
            if (inTest)
            {
                // The target is frozen while the run is paused in the middle of a test.
                try { _target.Freeze(); } catch (Exception e) { _run.Notes.Add("freeze failed: " + e.Message); }
            }
            // The cursor is left untouched; it alone decides where the next Run continues.
            _run.Status = "in_progress";
            return Outcome.Paused;
        }

        // ----- one test -----

        private static TestResult NewResult(ExpandedTest t) => new TestResult
        {
            Id = t.Id,
            BaseId = t.BaseId,
            Name = t.Name,
            Description = t.Description,
            Requirements = t.Requirements.ToList(),
            Matrix = t.Matrix,
            ExpectFail = t.ExpectFail,
            ExpectFailReason = t.ExpectFailReason,
            ExpectFailAt = t.ExpectFailAt,
        };

        /// <summary>
        /// Creates the live result, resets the step cursor and starts the PLC. Any start failure
        /// moves StepIndex to the end, so ExecuteSteps runs no step and FinishTest still calls
        /// EndTest and records the error.
        /// </summary>
        private void StartTest(ExpandedTest test)
        {
            var cur = _run.Cursor;
            var r = NewResult(test);
            r.StartedUtc = _now();
            // Counts invocations that worked on this test; Run increments it on each resume.
            r.Calls = 1;
            _run.Current = r;
            cur.InTest = true;
            cur.StepIndex = 0;
            cur.StepStarted = false;
            try
            {
                _target.BeginTest(test.CycleTimeMs);
            }
            catch (Exception e)
            {
                r.Error = "could not start the test: " + e.Message;
                // Skips all steps so the test goes straight to FinishTest.
                cur.StepIndex = test.Steps.Count;
            }
            // The baseline is taken after BeginTest, so test durations and step StartMs values are
            // measured from the state BeginTest left.
            cur.TestStartVirtualMs = _target.VirtualMs;
            cur.TestStartCycles = _target.Cycles;
            var ctx = Ctx(test);
            // A failing start hook, e.g. a plant model driving a tag the PLC lacks, ends the test
            // the same way, so FinishTest still restores the operating mode.
            try { foreach (var h in _hooks) h.OnTestStart(ctx); }
            catch (Exception e) { r.Error = r.Error ?? "could not start the test: " + e.Message; cur.StepIndex = test.Steps.Count; }
        }

        /// <summary>
        /// A fresh context is built on every call; it carries no state of its own.
        /// </summary>
        private HookContext Ctx(ExpandedTest t) => new HookContext { Target = _target, Test = t, Run = _run };

        private void FinishTest(ExpandedTest test, TestResult r)
        {
            var cur = _run.Cursor;
            // A failure to restore the mode is a note, not an error, so it does not change the
            // verdict.
            try { _target.EndTest(); }
            catch (Exception e) { r.Note = Join(r.Note, "restoring the operating mode failed: " + e.Message); }
            // Virtual time is rounded to three decimals, wall time below to one.
            r.VirtualMs = Math.Round(_target.VirtualMs - cur.TestStartVirtualMs, 3);
            r.Cycles = _target.Cycles - cur.TestStartCycles;
            r.FinishedUtc = _now();
            r.WallMs = Math.Round(r.WallMs, 1);
            // The verdict may append to the note, so it runs after the EndTest note is added.
            r.Status = Verdict(r);
            var ctx = Ctx(test);
            // An exception from an end hook propagates out of Run; the finally block there still
            // checkpoints.
            foreach (var h in _hooks) h.OnTestEnd(ctx, r);
            _run.Tests.Add(r);
            _run.Current = null;
            cur.InTest = false;
            // Advancing the cursor and clearing the step position here is what makes the next loop
            // pass start a new test.
            cur.TestIndex++;
            cur.StepIndex = 0;
            cur.StepStarted = false;
            Checkpoint?.Invoke(_run);
        }

        /// <summary>
        /// Join(null, "x") gives "x"; Join("a", "b") gives "a; b".
        /// </summary>
        internal static string Join(string a, string b) => string.IsNullOrEmpty(a) ? b : a + "; " + b;

        /// <summary>PASS / FAIL / ERROR, then negative tests: XPASS when an expected failure did not
        /// happen, XFAIL when it happened where expected.</summary>
        internal static string Verdict(TestResult r)
        {
            // A test error or any step turned into an error step wins over all other outcomes,
            // including expected failures.
            if (r.Error != null || r.Steps.Any(s => s.Type == "error")) return "ERROR";
            var fails = r.Steps.Where(s => !s.Ok).ToList();
            if (fails.Count == 0) return r.ExpectFail ? "XPASS" : "PASS";
            // From here on the test expects a failure and at least one step failed.
            if (!r.ExpectFail) return "FAIL";
            // An expected failure can be required to strike at a specific step, recognised by name.
            if (!string.IsNullOrEmpty(r.ExpectFailAt))
            {
                // Only the first failing step is checked. With ExpectFailAt "valve", a first
                // failure named "Open Valve" gives XFAIL by case-insensitive substring, while one
                // named "Pump start" gives FAIL with a note.
                var first = fails[0];
                if (first.Name == null || first.Name.IndexOf(r.ExpectFailAt, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    r.Note = Join(r.Note, "expected to fail at '" + r.ExpectFailAt + "' but failed at step " +
                        first.Index + (first.Name != null ? " (" + first.Name + ")" : ""));
                    return "FAIL";
                }
            }
            return "XFAIL";
        }

        /// <summary>
        /// Runs steps from the cursor until the test ends or stops. It returns true only when a
        /// pause interrupted a step; that step's result is then not added, so the step is
        /// re-entered on the next Run.
        /// </summary>
        private bool ExecuteSteps(ExpandedTest test, TestResult r)
        {
            var cur = _run.Cursor;
            var ctx = Ctx(test);
            while (cur.StepIndex < test.Steps.Count)
            {
                var es = test.Steps[cur.StepIndex];
                var el = es.Step;
                // The buffer key uses the zero-based step index, while the reported Index is
                // one-based.
                string bufKey = test.Id + "#" + cur.StepIndex;
                // StepStarted stays true across a pause, so a resumed step keeps its original
                // start time, cycle count and recorded samples.
                if (!cur.StepStarted)
                {
                    cur.StepStarted = true;
                    cur.StepStartVirtualMs = _target.VirtualMs;
                    cur.StepStartCycles = _target.Cycles;
                    // Drops a buffer left by an earlier pass through the same key so sampling
                    // starts empty.
                    StepBuffers.Remove(bufKey);
                }
                // The result is rebuilt on each entry; only the pass that ends the step adds it to
                // the test.
                var sr = new StepResult
                {
                    Index = cur.StepIndex + 1,
                    Name = es.Name,
                    Type = es.Kind,
                    Origin = es.Origin == "test" ? null : es.Origin,
                    StartMs = Math.Round(cur.StepStartVirtualMs - cur.TestStartVirtualMs, 3),
                };
                bool stopTest = false;
                try
                {
                    switch (es.Kind)
                    {
                        case "set":
                            // Each property name is a tag and its JSON value is written as given.
                            foreach (var p in ((JObject)el["set"]).Properties())
                                _target.Write(p.Name, p.Value, _allowOutputs);
                            // Tell the training plant which inputs the test has commanded.
                            if (Plant != null && Plant.Active)
                                Plant.Invalidate(((JObject)el["set"]).Properties().Select(p => p.Name));
                            sr.Ok = true;
                            sr.Values = (JObject)el["set"];
                            break;

                        case "wait_cycles":
                        {
                            // Counts from the step's start cycle, so a resumed wait continues
                            // rather than restarting; zero or a negative count cycles nothing.
                            long n = (long)el["wait_cycles"];
                            while (_target.Cycles - cur.StepStartCycles < n) Advance(test, ctx);
                            sr.Ok = true;
                            break;
                        }

                        case "wait_ms":
                        {
                            // Same as wait_cycles, measured in virtual milliseconds; a cycle may
                            // overshoot the target time.
                            double ms = el["wait_ms"].Value<double>();
                            while (_target.VirtualMs - cur.StepStartVirtualMs < ms) Advance(test, ctx);
                            sr.Ok = true;
                            break;
                        }

                        case "read":
                        {
                            var names = (JArray)el["read"];
                            sr.Observed = new Dictionary<string, Observation>(StringComparer.Ordinal);
                            foreach (var n in names)
                            {
                                var v = _target.Read((string)n);
                                // The raw value is turned into JSON as it is; a null read is
                                // reported as null.
                                var ob = new Observation { Value = v != null ? JToken.FromObject(v) : null };
                                AddEng(es, (string)n, ob, v);
                                sr.Observed[(string)n] = ob;
                            }
                            sr.Ok = true;
                            break;
                        }

                        case "expect":
                        {
                            var expect = (JObject)el["expect"];
                            // The step tolerance is the default for every tag; a tag given as an
                            // object with "value" and "tolerance" overrides it.
                            double tol = el["tolerance"] != null ? (double)el["tolerance"] : 0;
                            long? withinCycles = (long?)el["within_cycles"];
                            double? withinMs = el["within_ms"] != null ? (double?)el["within_ms"].Value<double>() : null;
                            // Polling: a value that settles is found where it settled, within the
                            // same budget, without a wait that must be guessed too short or too long.
                            while (true)
                            {
                                bool all = true;
                                var observed = new Dictionary<string, Observation>(StringComparer.Ordinal);
                                foreach (var p in expect.Properties())
                                {
                                    // A plain value is the expected value; an object supplies it
                                    // under "value", or the whole object is compared when it has
                                    // none.
                                    JToken exp = p.Value is JObject eo && eo["value"] != null ? eo["value"] : p.Value;
                                    double itol = p.Value is JObject eo2 && eo2["tolerance"] != null
                                        ? eo2["tolerance"].Value<double>() : tol;
                                    var v = _target.Read(p.Name);
                                    bool ok = ValueMatches(v, exp, itol, out var why);
                                    all &= ok;
                                    var o = new Observation
                                    {
                                        Value = v != null ? JToken.FromObject(v) : null,
                                        Expected = exp,
                                        Tolerance = itol > 0 ? itol : (double?)null,
                                        Ok = ok,
                                        Why = why,
                                    };
                                    AddEng(es, p.Name, o, v);
                                    observed[p.Name] = o;
                                }
                                sr.Observed = observed;
                                sr.Ok = all;
                                if (all) break;
                                // Elapsed time counts from the step start, so polling continues
                                // correctly after a pause.
                                long waited = _target.Cycles - cur.StepStartCycles;
                                double waitedMs = _target.VirtualMs - cur.StepStartVirtualMs;
                                // Times out only when every given limit is reached; with neither
                                // limit set this is true at once and the expectation is checked
                                // exactly once. With within_cycles 10 and within_ms 500, polling
                                // goes on until both 10 cycles and 500 ms have passed.
                                bool timedOut = (!withinCycles.HasValue || waited >= withinCycles.Value) &&
                                    (!withinMs.HasValue || waitedMs >= withinMs.Value);
                                if (timedOut) break;
                                Advance(test, ctx);
                            }
                            // A failed expectation stops the test only when the test is marked
                            // stop-on-fail.
                            if (!sr.Ok && test.StopOnFail) stopTest = true;
                            break;
                        }

                        case "expect_rate":
                        case "model_set":
                        case "fault":
                        case "expect_range":
                        case "expect_eventually":
                            // These kinds share the recording and trajectory machinery, and two of
                            // them need the suite plant.
                            PlantStep(test, es, sr, ctx, bufKey);
                            if (!sr.Ok && test.StopOnFail) stopTest = true;
                            break;

                        default:
                            // An unknown kind is caught below and recorded as an error step.
                            throw new InvalidOperationException("unknown step kind " + es.Kind);
                    }
                }
                catch (PauseSignal)
                {
                    return true; // deadline reached between two processing steps; the record holds the cursor
                }
                catch (TestTimeout tt)
                {
                    sr.Type = "error";
                    sr.Ok = false;
                    sr.Error = tt.Message;
                    stopTest = true;
                }
                catch (Exception e)
                {
                    sr.Type = "error";
                    sr.Ok = false;
                    sr.Error = e.Message;
                    // Other errors stop the test only when it is marked stop-on-fail or the error
                    // looks fatal for the connection.
                    stopTest = test.StopOnFail || IsFatal(e);
                }
                // Measured from the step start, so time spent before a pause is included.
                sr.Cycles = _target.Cycles - cur.StepStartCycles;
                sr.VirtualMs = Math.Round(_target.VirtualMs - cur.StepStartVirtualMs, 3);
                sr.Call = _call;
                // The step is over, so its recorded samples are no longer needed.
                StepBuffers.Remove(bufKey);
                foreach (var ob in _hooks.OfType<IStepObserver>()) ob.OnStepEnd(ctx);
                r.Steps.Add(sr);
                cur.StepIndex++;
                cur.StepStarted = false;
                // Stopping jumps the cursor past the last step; the skipped steps get no result.
                if (stopTest)
                {
                    cur.StepIndex = test.Steps.Count;
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Both exceptions are thrown only by Advance and caught only in ExecuteSteps, to unwind
        /// out of a wait loop.
        /// </summary>
        private sealed class PauseSignal : Exception { }
        private sealed class TestTimeout : Exception { public TestTimeout(string m) : base(m) { } }

        private ISuitePlant RequirePlant()
        {
            // Plant steps and "model:" signals fail as error steps when no active plant is
            // attached.
            if (Plant == null || !Plant.Active) throw new InvalidOperationException("this step needs the suite plant_model");
            return Plant;
        }

        private double ReadSignal(string name)
        {
            // A name like "model: level " is read from the plant as "level"; any other name is
            // read from the PLC and converted to a double.
            if (name.StartsWith("model:", StringComparison.OrdinalIgnoreCase))
                return RequirePlant().ReadModel(name.Substring(6).Trim());
            return PlantModel.ToDouble(_target.Read(name));
        }

        /// <summary>
        /// Reported values are rounded to four decimals.
        /// </summary>
        private static double R4(double v) => Math.Round(v, 4);

        /// <summary>Steps that work with the training plant or with signal trajectories.</summary>
        private void PlantStep(ExpandedTest test, ExpandedStep es, StepResult sr, HookContext ctx, string bufKey)
        {
            var cur = _run.Cursor;
            var el = es.Step;
            // Where this step began, relative to the test start; used to make step-relative times
            // test-relative.
            double stepOffset = cur.StepStartVirtualMs - cur.TestStartVirtualMs;
            switch (es.Kind)
            {
                case "model_set":
                {
                    var plant = RequirePlant();
                    foreach (var p in ((JObject)el["model_set"]).Properties())
                    {
                        // The TryNumber result is not checked, so a value it cannot read is passed
                        // as 0.
                        TryNumber(p.Value, out double num);
                        plant.ModelSet(p.Name, num);
                    }
                    sr.Values = (JObject)el["model_set"];
                    sr.Ok = true;
                    return;
                }

                case "fault":
                {
                    var plant = RequirePlant();
                    // Accepts one fault object or an array of them; array entries that are not
                    // objects are dropped by OfType.
                    var faults = el["fault"] is JArray list
                        ? list.OfType<JObject>().ToList()
                        : new List<JObject> { (JObject)el["fault"] };
                    var spec = new JArray(faults.Select(f => plant.Fault(f)));
                    sr.Values = new JObject { ["applied"] = spec };
                    sr.Ok = true;
                    return;
                }

                case "expect_eventually":
                {
                    var cond = (JObject)el["expect_eventually"];
                    double tol = el["tolerance"] != null ? (double)el["tolerance"] : 0;
                    // The step tolerance becomes the default for every condition parsed here.
                    var conds = cond.Properties().ToDictionary(p => p.Name, p => ValueCondition.Parse(p.Value, tol, p.Name), StringComparer.Ordinal);
                    double within = (double)el["within_ms"];
                    while (true)
                    {
                        bool all = true;
                        var obs = new Dictionary<string, Observation>(StringComparer.Ordinal);
                        double nowMs = _target.VirtualMs - cur.StepStartVirtualMs;
                        foreach (var kv in conds)
                        {
                            double v = ReadSignal(kv.Key);
                            bool ok = kv.Value.Test(v);
                            all &= ok;
                            // A NaN reading is reported as null. AtMs is the test-relative time at
                            // which the condition was seen to hold.
                            obs[kv.Key] = new Observation { Value = double.IsNaN(v) ? null : (JToken)R4(v),
                                Expected = cond[kv.Key], Ok = ok, Why = ok ? null : "not " + kv.Value.Text,
                                AtMs = ok ? Math.Round(stepOffset + nowMs, 1) : (double?)null };
                        }
                        sr.Observed = obs;
                        sr.Ok = all;
                        // Stops as soon as every condition holds at the same check, or when the
                        // virtual time since the step start reaches within_ms.
                        if (all || nowMs >= within) break;
                        Advance(test, ctx);
                    }
                    // Only the conditions that still failed at the end get the time limit added to
                    // their reason.
                    if (!sr.Ok)
                        foreach (var o in sr.Observed.Values.Where(o => o.Ok == false))
                            o.Why += " within " + within.ToString(CultureInfo.InvariantCulture) + " ms";
                    return;
                }

                default:
                {
                    string key = es.Kind;
                    var cond = (JObject)el[key];
                    // Only expect_range has value conditions; expect_rate leaves them null and is
                    // judged only on the rate limits.
                    var conds = key == "expect_range"
                        ? cond.Properties().ToDictionary(p => p.Name, p => ValueCondition.Parse(p.Value, el["tolerance"] != null ? (double)el["tolerance"] : 0, p.Name), StringComparer.Ordinal)
                        : null;
                    double? duringMs = el["during_ms"] != null ? (double?)(double)el["during_ms"] : null;
                    double? windowMs = el["window_ms"] != null ? (double?)(double)el["window_ms"] : null;
                    Dictionary<string, List<Sample>> holder;
                    double reportFrom;
                    // With during_ms the signals are sampled live while time advances; otherwise
                    // past samples are taken from the plant's history.
                    if (duringMs.HasValue)
                    {
                        // The signals are recorded while the step runs; the buffer outlives a pause.
                        double sample = el["sample_ms"] != null ? (double)el["sample_ms"] : 0;
                        // A buffer from before a pause is reused, so sampling continues where it
                        // stopped.
                        if (!StepBuffers.TryGetValue(bufKey, out var buf))
                        {
                            buf = new StepBuffer();
                            foreach (var p in cond.Properties()) buf.Series[p.Name] = new List<Sample>();
                            StepBuffers[bufKey] = buf;
                        }
                        while (true)
                        {
                            double sm = _target.VirtualMs - cur.StepStartVirtualMs;
                            // A sample is taken when at least sample_ms has passed since the last
                            // one, and always once during_ms is reached. With sample_ms 100 and
                            // the last sample at 200 ms, nothing is read at 250 ms and a sample is
                            // taken at 300 ms.
                            if (sm - buf.LastSampleMs >= sample || sm >= duringMs.Value)
                            {
                                buf.LastSampleMs = sm;
                                foreach (var p in cond.Properties())
                                {
                                    double v = ReadSignal(p.Name);
                                    buf.Series[p.Name].Add(new Sample(sm, v));
                                    // One out-of-range value marks the buffer failed, which ends
                                    // recording early below.
                                    if (conds != null && !conds[p.Name].Test(v)) buf.Failed = true;
                                }
                            }
                            if (buf.Failed || sm >= duringMs.Value) break;
                            Advance(test, ctx);
                        }
                        holder = buf.Series;
                        // Recorded sample times are step-relative, so the step offset is added
                        // when a violation time is reported.
                        reportFrom = stepOffset;
                    }
                    else
                    {
                        // Without since_ms the whole history is requested.
                        double since = el["since_ms"] != null ? (double)el["since_ms"] : double.NegativeInfinity;
                        holder = new Dictionary<string, List<Sample>>(StringComparer.Ordinal);
                        // Each name here has its first six characters cut off, the length of the
                        // "model:" prefix, without a check.
                        foreach (var p in cond.Properties()) holder[p.Name] = RequirePlant().ModelSeries(p.Name.Substring(6).Trim(), since);
                        reportFrom = 0;
                    }
                    {
                        bool all = true;
                        sr.Observed = new Dictionary<string, Observation>(StringComparer.Ordinal);
                        foreach (var p in cond.Properties())
                        {
                            // expect_range checks each series against its condition; expect_rate
                            // checks the per-hour limits, where a signal's own window_ms takes
                            // precedence over the step's.
                            var res = conds != null ? TrajectoryChecks.Range(holder[p.Name], conds[p.Name]) :
                                TrajectoryChecks.Rate(holder[p.Name],
                                    p.Value["max_per_hour"] != null ? (double?)(double)p.Value["max_per_hour"] : null,
                                    p.Value["min_per_hour"] != null ? (double?)(double)p.Value["min_per_hour"] : null,
                                    p.Value["max_abs_per_hour"] != null ? (double?)(double)p.Value["max_abs_per_hour"] : null,
                                    p.Value["window_ms"] != null ? (double?)(double)p.Value["window_ms"] : windowMs);
                            all &= res.Ok;
                            // The reported value is the violating sample when there is one,
                            // otherwise the last sample.
                            double? repV = res.ViolationV ?? res.Last;
                            sr.Observed[p.Name] = new Observation
                            {
                                Value = repV.HasValue ? (JToken)R4(repV.Value) : null,
                                Expected = p.Value,
                                Ok = res.Ok,
                                Why = res.Why,
                                AtMs = res.ViolationT.HasValue ? Math.Round(reportFrom + res.ViolationT.Value, 1) : (double?)null,
                                Min = res.MinSeen.HasValue ? (double?)R4(res.MinSeen.Value) : null,
                                Max = res.MaxSeen.HasValue ? (double?)R4(res.MaxSeen.Value) : null,
                                Last = res.Last.HasValue ? (double?)R4(res.Last.Value) : null,
                                RatePerHour = res.RatePerHour.HasValue ? (double?)R4(res.RatePerHour.Value) : null,
                            };
                        }
                        sr.Ok = all;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// A TimeoutException or a message containing "not running", in any case, counts as fatal.
        /// </summary>
        private static bool IsFatal(Exception ex)
            => ex is TimeoutException || ex.Message.IndexOf("not running", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Adds engineering-unit details when the step defines them for this tag. A raw Bool or
        /// string value gets only the unit and expected values; a numeric one is converted with the
        /// rule named by the entry, and a conversion failure leaves EngValue unset.
        /// </summary>
        private void AddEng(ExpandedStep es, string tag, Observation o, object raw)
        {
            if (es.Eng == null || !es.Eng.TryGetValue(tag, out var e)) return;
            o.Unit = e.Unit;
            o.EngExpected = e.Value;
            o.EngTolerance = e.Tolerance;
            if (raw == null || raw is bool || raw is string) return;
            try
            {
                var rule = _ruleCache(e.Rule);
                if (rule != null) o.EngValue = Math.Round(rule.ToEng(Convert.ToDouble(raw, CultureInfo.InvariantCulture)), 6);
            }
            catch { }
        }

        /// <summary>Sets the scaling rules used to report observed values in engineering units.</summary>
        public void UseScaling(IEnumerable<ScalingRule> rules)
        {
            // When several rules share a pattern, the first one wins.
            var byPattern = rules.GroupBy(r => r.Pattern).ToDictionary(g => g.Key, g => g.First());
            // A null rule name or an unknown one yields no rule.
            _ruleCache = p => p != null && byPattern.TryGetValue(p, out var r) ? r : null;
        }

        /// <summary>
        /// Runs exactly one PLC cycle with the hooks around it, or throws instead. The timeout is
        /// checked before the deadline, so when both have passed the test ends with a timeout
        /// rather than pausing.
        /// </summary>
        private void Advance(ExpandedTest test, HookContext ctx)
        {
            var now = _now();
            // With TimeoutS 30, a stored WallMs of 25000 and 6 s into the current segment, 31000
            // exceeds 30000 and the test times out.
            if (_run.Current.WallMs + (now - _testWallStart).TotalMilliseconds > test.TimeoutS * 1000)
                throw new TestTimeout("test timeout of " + test.TimeoutS.ToString(CultureInfo.InvariantCulture) + " s (wall clock) reached");
            if (now >= _deadline) throw new PauseSignal();
            foreach (var h in _hooks) h.BeforeCycle(ctx);
            _target.Cycle();
            foreach (var h in _hooks) h.AfterCycle(ctx);
        }

        // ----- matching and planning -----

        /// <summary>Compares an observed value with an expected one; strict for Bool and string
        /// values, numbers match within an absolute tolerance.</summary>
        internal static bool ValueMatches(object observed, JToken expected, double tolerance, out string why)
        {
            // The expected value is checked first, so a missing expectation fails even when
            // nothing was read.
            why = null;
            if (expected == null || expected.Type == JTokenType.Null) { why = "no expected value"; return false; }
            if (observed == null) { why = "no value read"; return false; }

            if (observed is bool ob)
            {
                // A Bool reading accepts any expectation TryBool understands, such as "on" or 1.
                if (TryBool(expected, out bool eb)) return ob == eb;
                why = "'" + expected + "' is not a Bool value";
                return false;
            }
            if (observed is string os)
                return string.Equals(os, expected.Type == JTokenType.String ? (string)expected : expected.ToString(), StringComparison.Ordinal);

            double o;
            // Any other reading must convert to a double; the conversion message becomes the
            // reason on failure.
            try { o = Convert.ToDouble(observed, CultureInfo.InvariantCulture); }
            catch (Exception e) { why = e.Message; return false; }
            if (!TryNumber(expected, out double exp))
            {
                why = "'" + expected + "' is not a number";
                return false;
            }
            double tol = tolerance;
            // Without a tolerance, floating-point values get a tiny relative error instead of
            // demanding a bit-exact match.
            if (tol <= 0 && observed is double) tol = 1e-6 * Math.Max(1, Math.Abs(exp));
            // For an expected 1000 this gives 1e-3 plus 1.2e-4, that is 1.12e-3.
            if (tol <= 0 && observed is float) tol = 1e-6 * Math.Max(1, Math.Abs(exp)) + Math.Abs(exp) * 1.2e-07;
            // The bound is inclusive: a difference equal to the tolerance matches.
            return Math.Abs(o - exp) <= tol;
        }

        /// <summary>
        /// A string " On " gives true and 2 gives true, 0.0 gives false, while "yes" or a JSON
        /// object is not a Bool.
        /// </summary>
        internal static bool TryBool(JToken v, out bool b)
        {
            b = false;
            switch (v.Type)
            {
                case JTokenType.Boolean: b = (bool)v; return true;
                case JTokenType.Integer: b = (long)v != 0; return true;
                case JTokenType.Float: b = Math.Abs((double)v) > 0; return true;
                case JTokenType.String:
                    var s = ((string)v).Trim().ToLowerInvariant();
                    if (s == "true" || s == "1" || s == "on") { b = true; return true; }
                    if (s == "false" || s == "0" || s == "off") { b = false; return true; }
                    return false;
                default: return false;
            }
        }

        /// <summary>
        /// true reads as 1 and " 3.5 " as 3.5; strings are parsed with the invariant culture, so
        /// "3,5" is not a number.
        /// </summary>
        internal static bool TryNumber(JToken v, out double d)
        {
            d = 0;
            switch (v.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float: d = (double)v; return true;
                case JTokenType.Boolean: d = (bool)v ? 1 : 0; return true;
                case JTokenType.String:
                    return double.TryParse(((string)v).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                default: return false;
            }
        }

        /// <summary>Narrows the expanded tests to those matching the select patterns and, when an
        /// earlier run is given, to the tests that had a problem in it.</summary>
        internal static List<string> Plan(List<ExpandedTest> tests, IList<string> select, RunRecord onlyFailedFrom,
            List<string> problems)
        {
            // The order of the given tests is kept; both filters only remove entries.
            IEnumerable<ExpandedTest> plan = tests;
            if (select != null && select.Count > 0)
            {
                // Each select pattern matches a test by its Id or its BaseId.
                var rx = select.Select(ScalingRule.Wildcard).ToList();
                foreach (var s in select)
                {
                    var sRx = ScalingRule.Wildcard(s);
                    // A pattern that matches nothing is reported but does not stop planning;
                    // problems may be null.
                    if (!tests.Any(t => sRx.IsMatch(t.Id) || sRx.IsMatch(t.BaseId)))
                        problems?.Add("no test matches '" + s + "'");
                }
                plan = plan.Where(t => rx.Any(r => r.IsMatch(t.Id) || r.IsMatch(t.BaseId)));
            }
            if (onlyFailedFrom != null)
            {
                // Only statuses that TestStatus.IsProblem accepts in the earlier run qualify,
                // matched by exact Id.
                var bad = new HashSet<string>(onlyFailedFrom.Tests.Where(t => TestStatus.IsProblem(t.Status)).Select(t => t.Id), StringComparer.Ordinal);
                plan = plan.Where(t => bad.Contains(t.Id));
            }
            // Only ids are returned; the runner looks the tests up again when it runs.
            return plan.Select(t => t.Id).ToList();
        }
    }
}
