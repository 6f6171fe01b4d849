/*
 * Registers the TIA Portal project tools, all of which reach the project through Openness<T>. That
 * method creates one OpennessSession lazily, reuses it afterwards and turns assembly load failures
 * naming Siemens.Engineering into the resolver's message. tia_connect and tia_open_project copy
 * the session's project path into ProjectPath in a finally block, so ProjectPath follows the
 * session even when the call throws. Changes serves the change-set actions over _changes and
 * _approvals, with a session key built from the current call's client and transport. ProjectAccess
 * gives the change sets read, remove, restore and inventory access: json targets go to a
 * registered read tool through ReadJson, and all other targets go to the Openness session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Governance.ChangeSets;

namespace ObneLio
{
    /// <summary>
    /// The project tools over TIA Portal Openness, the change-set tool, and the project access the
    /// change sets use. Openness types stay inside <see cref="OpennessSession"/>, which is created
    /// by the first project call, so the server runs without Openness until one is made.
    /// </summary>
    internal sealed partial class TiaTools
    {
        /// <summary>
        /// Null until the first project call creates the session; CloseOpenness disposes it and
        /// sets it back to null.
        /// </summary>
        private OpennessSession _openness;
        /// <summary>
        /// Audit record of the call being handled; its Client and Transport feed the change-set
        /// session key. It is read with ?. because it can be null.
        /// </summary>
        private AuditRecord _call;

        private void AddProjectTools()
        {
            // When pid is absent the (int?) cast yields null, which lets Connect choose the first
            // TIA Portal process.
            Add("tia_connect", "core", "List the running TIA Portal processes and attach to one (the first, or pid). Its open project becomes the current project.",
                "{pid:{type:'integer'}}", a => Openness(s =>
                {
                    // The finally block updates ProjectPath even if attaching fails, so it never
                    // points to a project the session no longer holds.
                    try { return s.Connect((int?)a["pid"]); }
                    finally { ProjectPath = s.ProjectPath; }
                }));
            Add("tia_open_project", "core", "Open a TIA Portal project (path = the .ap" + TiaBuild.Major + " file); starts TIA Portal without user interface when none is attached. Closes the project open before.",
                "{path:{type:'string'}}", a =>
                {
                    string path = Str(a, "path") ?? throw new ArgumentException("path is required: the project file (.ap" + TiaBuild.Major + ").");
                    // The version check runs before Openness, so a project of another version is
                    // refused without creating a session. A null result means the project is
                    // accepted; anything else is the refusal message.
                    string refused = TiaBuild.CheckProjectVersion(path);
                    if (refused != null) throw new InvalidOperationException(refused);
                    return Openness(s =>
                    {
                        try { s.Open(path); return s.Info(); }
                        finally { ProjectPath = s.ProjectPath; }
                    });
                });
            Add("tia_project_info", "core", "The open project: devices, PLCs with their block count, PLC data types and tag tables.",
                null, a => Openness(s => s.Info()));
            Add("tia_list_blocks", "core", "The program blocks of a PLC (plc optional when the project has one PLC): name, type, number, language, folder, consistency.",
                "{plc:{type:'string'}}", a => Openness(s => s.ListBlocks(Str(a, "plc"))));
            Add("tia_export_block", "core", "The source of a block: SCL text for SCL blocks and data blocks, SimaticML XML for LAD/FBD blocks.",
                "{block:{type:'string'},plc:{type:'string'}}", a =>
                {
                    string block = Str(a, "block") ?? throw new ArgumentException("block is required.");
                    return Openness(s => s.ExportBlock(block, Str(a, "plc")));
                });
            Add("tia_import_source", "core", "Import an SCL source (source = the text, or path = an .scl file): its blocks and PLC data types are created, or replaced when they exist. Tracked in a change set; not saved until tia_save_project.",
                "{source:{type:'string'},path:{type:'string'},plc:{type:'string'}}", a =>
                {
                    // Inline source text takes precedence; path is read only when source is
                    // absent.
                    string source = Str(a, "source");
                    if (source == null)
                    {
                        string path = Str(a, "path") ?? throw new ArgumentException("source (SCL text) or path (an .scl file) is required.");
                        // Checked explicitly so the caller gets the missing path in the message.
                        if (!File.Exists(path)) throw new FileNotFoundException("Source file not found: " + path);
                        source = File.ReadAllText(path);
                    }
                    return Openness(s => s.ImportSource(source, Str(a, "plc")));
                });
            Add("tia_compile", "core", "Compile the program of a PLC, or one block (block); returns the state, error and warning counts and the messages.",
                "{plc:{type:'string'},block:{type:'string'}}", a => Openness(s => s.Compile(Str(a, "plc"), Str(a, "block"))));
            Add("tia_save_project", "core", "Save the open project.",
                null, a => Openness(s => s.Save()));
            Add("tia_changes", "core", "Change sets of this server's write calls: list, show (before/after diff), status, close (the open set), remind (show a pending approval again), rollback (id, force), protect (archive the project into a set).",
                "{action:{type:'string',enum:['list','show','status','close','remind','rollback','protect']},id:{type:'string'},force:{type:'boolean'},limit:{type:'integer'}}", Changes);
        }

        /// <summary>
        /// Runs f on the Openness session. Without Openness the answer is the resolver's message.
        /// </summary>
        private T Openness<T>(Func<OpennessSession, T> f)
        {
            // A null ApiDir means no Openness installation was found, so the call fails before any
            // Openness type is touched.
            if (OpennessResolver.ApiDir == null) throw new InvalidOperationException(OpennessResolver.NotFoundMessage);
            // The session is created on the first call and reused after that. Exceptions other
            // than load failures naming Siemens.Engineering pass through unchanged.
            try { return f(_openness ?? (_openness = NewSession())); }
            catch (Exception e) when ((e is TypeLoadException || e is FileNotFoundException) && e.Message.Contains("Siemens.Engineering"))
            {
                throw new InvalidOperationException(OpennessResolver.NotFoundMessage + " (" + OpennessResolver.ApiDir + ": " + e.Message + ")");
            }
        }

        // Its own frame: loading OpennessSession loads Siemens.Engineering, which fails inside Openness's try.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static OpennessSession NewSession() { return new OpennessSession(); }

        /// <summary>
        /// Kept in its own frame like NewSession. It dereferences _openness directly, so it must be
        /// called only while a session exists.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CloseOpenness()
        {
            _openness.Dispose();
            // Cleared so that the next Openness call builds a fresh session.
            _openness = null;
        }

        /// <summary>tia_import_source with a path: the file's text goes into source before the call is governed, so policy and change tracking see its blocks.</summary>
        private static void ReadSourceFile(string tool, JObject args)
        {
            // Applies only to tia_import_source without a source. A missing file is left alone
            // here, so the handler itself later reports FileNotFoundException.
            string path = tool == "tia_import_source" && args["source"] == null ? Str(args, "path") : null;
            if (path != null && File.Exists(path)) args["source"] = File.ReadAllText(path);
        }

        private object Changes(JObject a)
        {
            string action = Str(a, "action") ?? "list";
            string id = Str(a, "id");
            // Both parts are null when there is no current call record.
            string session = ChangeSetManager.SessionKey(_call?.Client, _call?.Transport);
            // An id selects a set directly; without one, the open set of this session is used, and
            // finding neither throws.
            ChangeSet Set() => (id != null ? _changes.Get(id) : _changes.OpenSetOf(session))
                ?? throw new ArgumentException(id != null ? "Change set '" + id + "' not found." : "There is no open change set in this session; give id (see tia_changes action=list).");
            switch (action)
            {
                case "list":
                {
                    var sets = _changes.List();
                    // Default limit is 20, and count is the total number of sets before the limit
                    // is applied.
                    int limit = (int?)a["limit"] ?? 20;
                    return new { count = sets.Count, sets = sets.Take(limit).Select(s => s.Brief()) };
                }
                case "show":
                    return ReportBuilder.CompactText(Set());
                case "status":
                    return Set().ResultInfo(null);
                case "close":
                {
                    // Close returns null when there is nothing to close, which becomes a message
                    // rather than an error.
                    var closed = _changes.Close(session, id);
                    return closed == null ? "No open change set " + (id ?? "in this session") + " to close." : "Closed change set " + closed.Id + ".";
                }
                case "remind":
                    if (id == null) throw new ArgumentException("id is required.");
                    // Reshow returns false when the set is not waiting for approval.
                    return _approvals.Reshow(id) ? "The approval window of change set " + id + " is shown again." : "Change set " + id + " is not waiting for approval.";
                case "rollback":
                {
                    if (id == null) throw new ArgumentException("id is required.");
                    // force defaults to false. The result reports the skipped objects and any
                    // conflicts that force overrode.
                    var r = _changes.Rollback(id, ProjectPath, (bool?)a["force"] ?? false);
                    return new { id = r.Id, ok = r.Ok, objects = r.Objects, skipped = r.Skipped, conflictsOverridden = r.ConflictsOverridden,
                        next = "The project is changed in memory; tia_save_project keeps it." };
                }
                case "protect":
                {
                    if (ProjectPath == null) throw new InvalidOperationException("No project is open.");
                    ChangeSet cs;
                    // An existing set is reused, chosen by id or as the session's open set.
                    // Otherwise a new set is created already closed, so the archive gets a set of
                    // its own.
                    if (id != null || _changes.OpenSetOf(session) != null) cs = Set();
                    else
                    {
                        cs = _changes.NewSet(session, _call?.Client, _call?.Transport, ProjectPath, "closed");
                        cs.Closed = _changes.Now;
                        cs.CloseReason = "project archive (tia_changes protect)";
                    }
                    // The archive name is the project file name plus a local timestamp down to
                    // milliseconds, so repeated protects do not collide. The .zap extension
                    // carries TiaBuild.Major.
                    string name = Path.GetFileNameWithoutExtension(ProjectPath) + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".zap" + TiaBuild.Major;
                    // The archive is written into the set's directory, and the set is saved with
                    // the returned archive path.
                    cs.Archive = Openness(s => s.Archive(cs.Dir, name));
                    _changes.Save(cs);
                    return new { id = cs.Id, archive = cs.Archive, note = "The project as it is now, unsaved changes included. Retrieve the archive in TIA Portal to go back to it." };
                }
                default:
                    throw new ArgumentException("action must be list, show, status, close, remind, rollback or protect.");
            }
        }

        /// <summary>A `json` snapshot target: the output of its read tool.</summary>
        private SnapshotState ReadJson(SnapshotTarget t)
        {
            // The read tool must be registered in _defs; a missing or null ReadTool throws.
            if (t.ReadTool == null || !_defs.TryGetValue(t.ReadTool, out ToolDef def))
                throw new InvalidOperationException("the tool " + t.ReadTool + " is not available in this server");
            // The handler runs with ReadArgs, or an empty object, and its rendered output becomes
            // the diff text. Restorable is false, so json targets can be compared but not
            // restored.
            return new SnapshotState { Exists = true, DiffText = Render(def.Handler(t.ReadArgs ?? new JObject())), DiffExt = ".json", Restorable = false };
        }

        /// <summary>The change sets' access to the open project: Openness objects, and read tools for `json` targets.</summary>
        private sealed class ProjectAccess : IProjectAccess, IProjectInventory
        {
            private readonly TiaTools _tools;
            public ProjectAccess(TiaTools tools) { _tools = tools; }

            /// <summary>
            /// Only the json category avoids Openness; every other category is read through the
            /// project session.
            /// </summary>
            public SnapshotState Read(SnapshotTarget target)
            {
                return target.Category == "json" ? _tools.ReadJson(target) : _tools.Openness(s => s.Read(target));
            }

            /// <summary>
            /// Returns 0 only because Openness&lt;T&gt; needs a result type.
            /// </summary>
            public void Remove(ChangeObject o) { _tools.Openness(s => { s.Remove(o); return 0; }); }

            public void Restore(ChangeObject o, string restoreXml, string diffText) { _tools.Openness(s => { s.Restore(o, restoreXml, diffText); return 0; }); }

            public IEnumerable<SnapshotTarget> Inventory(string plc) { return _tools.Openness(s => s.Inventory(plc)); }
        }
    }
}
