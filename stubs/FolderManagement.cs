// Stand-in for the host's folder management (namespaces Nero.Framework.MediaLibrary and its FolderManagement):
// drives, the indexed folders a user picks, the changes a save reports, and the folder-tag calls. In memory only.
namespace Nero.Framework.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Elnolin.Library;
    using Nero.FileScannerLib;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.MediaLibrary;

    /// <summary>
    /// A drive: connected while its root folder exists. Tests make drives of their own folders.
    /// </summary>
    public class Drive
    {
        public Drive(string driveName)
        {
            this.DriveName = driveName;
            this.VolumeId = new VolumeDescriptor(LibraryPathHelper.GetLocalDriveNamePart(driveName)).Serialize();
        }

        public string DriveName { get; private set; }

        public string VolumeId { get; private set; }

        public bool IsConnected { get; private set; }

        public static IList<string> GetFolderMediaKinds(LibraryEntities entities, Drive drive, string folderName)
        {
            return entities.FolderMediaKinds
                .Where(row => row.DriveName == drive.DriveName && string.Equals(row.FolderName, folderName, StringComparison.OrdinalIgnoreCase))
                .Select(row => row.MediaKind)
                .ToList();
        }

        /// <summary>
        /// Checks the drive; true when its state changed.
        /// </summary>
        internal bool Refresh()
        {
            bool wasConnected = this.IsConnected;
            this.IsConnected = Directory.Exists(this.DriveName);
            return wasConnected != this.IsConnected;
        }
    }

    public static class FolderTagExtensions
    {
        /// <summary>
        /// Queues a tag parser task on the local library's scheduler.
        /// </summary>
        public static Task StartTagParserTask(TagParserTaskType type)
        {
            System.Diagnostics.Trace.TraceInformation("tag parser task queued: " + type);
            var task = new TagParserTask(MediaLibraries.LocalLibrary);
            MediaLibraries.LocalLibrary.TaskScheduler.Add(task);
            return task;
        }

        public static void CheckAffectedFolderTag(Drive drive, Uri folder)
        {
            System.Diagnostics.Trace.TraceInformation("folder tags checked: " + folder.LocalPath);
        }
    }
}

namespace Nero.Framework.MediaLibrary.FolderManagement
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Nero.Framework.MediaLibrary.Extensions;
    using Nero.Framework.SmmContracts.MediaLibrary;
    using Drive = Nero.Framework.MediaLibrary.Drive;
    using MediaLibrary = Nero.MediaLibrary.MediaLibrary;

    public class IndexedFolder
    {
        private readonly HashSet<MediaKind> scannedMediaKinds = new HashSet<MediaKind> { MediaKind.Image, MediaKind.Video, MediaKind.Audio };
        private MediaKind[] savedMediaKinds;

        internal IndexedFolder(string folderPath, Drive drive)
        {
            this.FolderPath = folderPath;
            this.Drive = drive;
            this.savedMediaKinds = this.scannedMediaKinds.ToArray();
        }

        public string FolderPath { get; private set; }

        public Drive Drive { get; private set; }

        public bool IsHidden { get; set; }

        public bool IsConnected
        {
            get { return this.Drive != null && this.Drive.IsConnected; }
        }

        public IEnumerable<MediaKind> ScannedMediaKinds
        {
            get { return this.scannedMediaKinds.ToArray(); }
        }

        /// <summary>
        /// True while the scanned kinds differ from those last saved (also read by tests).
        /// </summary>
        public bool HasUnsavedChanges
        {
            get { return !this.scannedMediaKinds.SetEquals(this.savedMediaKinds); }
        }

        public void SetMediaKindScanned(MediaKind kind, bool scanned)
        {
            if (scanned)
            {
                this.scannedMediaKinds.Add(kind);
            }
            else
            {
                this.scannedMediaKinds.Remove(kind);
            }
        }

        /// <summary>
        /// Saves this folder's scanned kinds, without notice.
        /// </summary>
        public void SaveChanges(MediaLibrary library)
        {
            this.savedMediaKinds = this.scannedMediaKinds.ToArray();
        }
    }

    public class IndexedFolderCollection : IEnumerable<IndexedFolder>
    {
        private readonly MediaLibrary library;
        private readonly List<IndexedFolder> folders = new List<IndexedFolder>();
        private List<IndexedFolder> savedFolders = new List<IndexedFolder>();

        internal IndexedFolderCollection(MediaLibrary library)
        {
            this.library = library;
        }

        public int Count
        {
            get { return this.folders.Count; }
        }

        /// <summary>
        /// Adds a folder as a user does, on the drive with the longest root that holds it.
        /// </summary>
        public IndexedFolder Add(string folderPath)
        {
            var drive = this.library.Drives.Where(item => folderPath.IsInsideFolder(item.DriveName)).OrderByDescending(item => item.DriveName.Length).FirstOrDefault();
            var folder = new IndexedFolder(folderPath, drive);
            this.folders.Add(folder);
            return folder;
        }

        public void Remove(IndexedFolder folder)
        {
            this.folders.Remove(folder);
        }

        /// <summary>
        /// Saves the collection; with notify, raises IndexedFoldersChanged for what changed since the last save.
        /// Old folders inside a new one are superseded and leave the collection.
        /// </summary>
        public void SaveChanges(bool notify)
        {
            var newFolders = this.folders.Except(this.savedFolders).ToList();
            var supersededFolders = this.savedFolders.Where(old => this.folders.Contains(old) && newFolders.Any(folder => old.FolderPath.IsInsideFolder(folder.FolderPath))).ToList();
            supersededFolders.ForEach(folder => this.folders.Remove(folder));
            var removedFolders = this.savedFolders.Except(this.folders).Except(supersededFolders).ToList();
            var changedFolders = this.folders.Intersect(this.savedFolders).Where(folder => folder.HasUnsavedChanges).ToList();

            this.folders.ForEach(folder => folder.SaveChanges(this.library));
            this.savedFolders = this.folders.ToList();

            if (notify && newFolders.Count + removedFolders.Count + changedFolders.Count + supersededFolders.Count > 0)
            {
                var result = new IndexedFolderChanges(newFolders, removedFolders, changedFolders, supersededFolders);
                this.library.Adapter.OnIndexedFoldersChanged(new IndexedFoldersChangedEventArgs(this.library, result));
            }
        }

        public IEnumerator<IndexedFolder> GetEnumerator()
        {
            return this.folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class IndexedFolderChanges
    {
        public IndexedFolderChanges(IEnumerable<IndexedFolder> newFolders, IEnumerable<IndexedFolder> removedFolders, IEnumerable<IndexedFolder> changedFolders, IEnumerable<IndexedFolder> supersededFolders)
        {
            this.NewFolders = newFolders;
            this.RemovedFolders = removedFolders;
            this.ChangedFolders = changedFolders;
            this.SupersededFolders = supersededFolders;
        }

        public IEnumerable<IndexedFolder> NewFolders { get; private set; }

        public IEnumerable<IndexedFolder> RemovedFolders { get; private set; }

        public IEnumerable<IndexedFolder> ChangedFolders { get; private set; }

        public IEnumerable<IndexedFolder> SupersededFolders { get; private set; }
    }

    public class IndexedFoldersChangedEventArgs : EventArgs
    {
        public IndexedFoldersChangedEventArgs(MediaLibrary mediaLibrary, IndexedFolderChanges result)
        {
            this.MediaLibrary = mediaLibrary;
            this.Result = result;
        }

        public MediaLibrary MediaLibrary { get; private set; }

        public IndexedFolderChanges Result { get; private set; }
    }
}
