// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Siemens.Engineering.HW;

namespace Siemens.Engineering
{
    public enum TiaPortalMode { WithoutUserInterface, WithUserInterface }

    [Flags]
    public enum ExportOptions { None = 0, WithDefaults = 1, WithReadOnly = 2 }

    [Flags]
    public enum ImportOptions { None = 0, Override = 1 }

    public enum ProjectArchivingMode { None = 0, Compressed = 1, DiscardRestorableData = 2, DiscardRestorableDataAndCompressed = 3 }

    /// <summary>A service an engineering object hands out through GetService.</summary>
    public interface IEngineeringService { }

    public class EngineeringException : Exception
    {
        public EngineeringException(string message) : base(message) { }
    }

    /// <summary>An operation on a project object failed; the message says why.</summary>
    public class EngineeringTargetInvocationException : EngineeringException
    {
        public EngineeringTargetInvocationException(string message) : base(message) { }
    }

    /// <summary>A text in the project languages, such as the title or comment of a block.</summary>
    public sealed class MultilingualText
    {
        internal MultilingualText(string text)
        {
            Items = new MultilingualTextItemComposition();
            if (!string.IsNullOrEmpty(text)) Items.Items.Add(new MultilingualTextItem { Text = text });
        }

        public MultilingualTextItemComposition Items { get; }
    }

    public sealed class MultilingualTextItemComposition : IEnumerable<MultilingualTextItem>
    {
        internal readonly List<MultilingualTextItem> Items = new List<MultilingualTextItem>();
        public int Count => Items.Count;
        public IEnumerator<MultilingualTextItem> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>The text of one language; the stand-in keeps one language.</summary>
    public sealed class MultilingualTextItem
    {
        internal MultilingualTextItem() { }
        public string Text { get; internal set; }
    }

    /// <summary>A TIA Portal instance. This stand-in runs in the calling process and has no user interface.</summary>
    public sealed class TiaPortal : IDisposable
    {
        public TiaPortal(TiaPortalMode mode) { Projects = new ProjectComposition(); }

        public ProjectComposition Projects { get; }

        /// <summary>
        /// The running TIA Portal processes. The stand-in starts no TIA Portal process and none
        /// is installed, so the list is always empty.
        /// </summary>
        public static IList<TiaPortalProcess> GetProcesses() { return new List<TiaPortalProcess>(); }

        public void Dispose()
        {
            foreach (var p in Projects.ToList()) p.Close();
        }
    }

    /// <summary>A running TIA Portal process (GetProcesses lists none here).</summary>
    public sealed class TiaPortalProcess
    {
        internal TiaPortalProcess() { }
        public int Id { get; internal set; }
        public TiaPortalMode Mode { get; internal set; }
        public FileInfo ProjectPath { get; internal set; }
        public TiaPortal Attach() { throw new EngineeringException("TIA Portal process " + Id + " is not running."); }
    }

    public sealed class ProjectComposition : IEnumerable<Project>
    {
        internal readonly List<Project> Items = new List<Project>();
        public int Count => Items.Count;
        public IEnumerator<Project> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        /// <summary>Opens a project file; one project can be open at a time.</summary>
        public Project Open(FileInfo path)
        {
            if (Items.Count > 0)
                throw new EngineeringTargetInvocationException("A project is already open (" + Items[0].Name + "). Close it first.");
            if (!path.Exists) throw new EngineeringTargetInvocationException("The project file " + path.FullName + " does not exist.");
            var p = ProjectFiles.Load(path);
            p.Owner = this;
            Items.Add(p);
            return p;
        }
    }

    /// <summary>
    /// An open project. Its state lives in memory: changes reach the disk only with Save, so a
    /// project closed without saving opens again as it was.
    /// </summary>
    public sealed class Project
    {
        internal ProjectComposition Owner;
        internal Project(FileInfo path) { Path = path; Devices = new DeviceComposition(); }

        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path.Name);
        public FileInfo Path { get; }
        public DeviceComposition Devices { get; }

        public void Save() { ProjectFiles.Write(this, Path.DirectoryName, true); }

        public void Close() { Owner?.Items.Remove(this); Owner = null; }

        /// <summary>Writes the project as it is now (unsaved changes included) into an archive.</summary>
        public void Archive(DirectoryInfo targetDirectory, string targetName, ProjectArchivingMode archivingMode)
        {
            bool zip = archivingMode == ProjectArchivingMode.Compressed || archivingMode == ProjectArchivingMode.DiscardRestorableDataAndCompressed;
            string target = System.IO.Path.Combine(targetDirectory.FullName, targetName);
            if (zip && System.IO.Path.GetExtension(target) == "") target += ".zap21";
            if (File.Exists(target) || Directory.Exists(target))
                throw new EngineeringTargetInvocationException("The archive " + target + " exists already.");
            Directory.CreateDirectory(targetDirectory.FullName);
            string folder = zip ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "archive-" + Guid.NewGuid().ToString("N")) : target;
            ProjectFiles.Write(this, folder, false);
            if (!zip) return;
            try { ZipFile.CreateFromDirectory(folder, target); }
            finally { Directory.Delete(folder, true); }
        }
    }
}
