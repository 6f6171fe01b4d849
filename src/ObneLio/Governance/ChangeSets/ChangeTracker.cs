using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance.ChangeSets
{
    /// <summary>Reads, removes and restores project objects for change sets and rollback.</summary>
    internal interface IProjectAccess
    {
        SnapshotState Read(SnapshotTarget target);
        void Remove(ChangeObject o);
        void Restore(ChangeObject o, string restoreXml, string diffText);
    }

    /// <summary>Optional: the objects of a PLC, to find what a call created or deleted.</summary>
    internal interface IProjectInventory
    {
        IEnumerable<SnapshotTarget> Inventory(string plc);
    }

    internal sealed class SnapshotState
    {
        public bool Exists;
        public string DiffText;        // message shown in change lists
        public string DiffExt;         // extension of the file behind the diff hyperlink
        /// <summary>
        /// Rollback recreates the object by importing this XML; Folder and SubType say where in the
        /// PLC software it is imported.
        /// </summary>
        public string RestoreXml;      // XML that recreates the object (empty for json state)
        public string Folder;          // TIA source folder
        public string SubType;         // Blocks | PlcDataTypes | Tags | WatchAndForceTables
        public string ResolvedName;    // exported object name (rollback of a renamed block)
        public bool Restorable;
        public string Note;
    }

    internal sealed class CallTracking
    {
        public ChangeSet Set;
        public ChangeCall Call;
        /// <summary>
        /// Object inventory taken before the call, keyed by SnapshotTarget.Key, so objects created
        /// by the call can be found afterwards.
        /// </summary>
        public Dictionary<string, SnapshotTarget> InventoryBefore;
        public string InventoryPlc;
        public List<ChangeObject> Objects = new List<ChangeObject>();
        public List<SnapshotTarget> Targets = new List<SnapshotTarget>();
    }

    internal sealed class RollbackResult
    {
        public bool Ok;
        public string Id;
        public List<JObject> Objects = new List<JObject>();
        public List<string> Skipped = new List<string>();
        /// <summary>
        /// Left null unless conflicts were overridden during the rollback.
        /// </summary>
        public List<string> ConflictsOverridden;
    }
}
