// Stand-in for the host's media library (namespace Nero.MediaLibrary): the local library's adapter with its own
// dispatcher thread and task scheduler, and the library itself, held in memory: indexed folders, drives, file
// entries and the events its own operations raise. Not the host's database: nothing is stored on disk.
namespace Nero.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;
    using ElnolinExceptions;
    using Nero.FileScannerLib;
    using Nero.Framework.GlobalMetadataProvider;
    using Nero.Framework.MediaLibrary.Extensions;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.MediaLibrary.FolderManagement;
    using Nero.Framework.SmmBasics;
    using Drive = Nero.Framework.MediaLibrary.Drive;
    using Stores = Nero.Framework.GlobalMetadataProvider.SmmComponents;

    public static class MediaLibraries
    {
        private static readonly Lazy<LibraryAdapter> localLibrary = new Lazy<LibraryAdapter>(() => new LibraryAdapter());

        public static LibraryAdapter LocalLibrary
        {
            get { return localLibrary.Value; }
        }

        public static void ProcessSmmException(SmmException exception)
        {
            System.Diagnostics.Trace.TraceError("shared media store failed: " + exception);
        }
    }

    /// <summary>
    /// Owns the library and runs every access to it on its own dispatcher thread.
    /// </summary>
    public class LibraryAdapter
    {
        private readonly MediaLibrary library;
        private readonly Dispatcher dispatcher;

        internal LibraryAdapter()
        {
            this.library = new MediaLibrary(this);
            this.TaskScheduler = new TaskScheduler();

            Dispatcher threadDispatcher = null;
            using (var ready = new ManualResetEvent(false))
            {
                new Thread(() =>
                {
                    threadDispatcher = Dispatcher.CurrentDispatcher;
                    ready.Set();

                    // Mono's Dispatcher.Run shares one frame between all threads, so this thread runs its own.
                    Dispatcher.PushFrame(new DispatcherFrame());
                }) { IsBackground = true, Name = "media library" }.Start();
                ready.WaitOne();
            }

            this.dispatcher = threadDispatcher;
            this.BeginUpdateDriveState();
        }

        public event EventHandler<EventArgs> FileScannerSettingsChanged;

        public event EventHandler<IndexedFoldersChangedEventArgs> IndexedFoldersChanged;

        public event EventHandler<MediaLibraryDeviceChangedEventArgs> DeviceChanged;

        public event EventHandler<MediaLibraryFilesChangedEventArgs> FilesChanged;

        public event EventHandler<EventArgs> DriveStateUpdated;

        public TaskScheduler TaskScheduler { get; private set; }

        public FileScannerSettings FileScannerSettings
        {
            get { return this.library.FileScannerSettings; }
        }

        /// <summary>
        /// How often the library was synchronized with the metadata store (read by tests).
        /// </summary>
        public int SynchronizeCount { get; private set; }

        public void BeginInvoke(Action<MediaLibrary> action)
        {
            // An exception is traced, as the host's dispatcher does, so the library thread goes on.
            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try
                {
                    action(this.library);
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
            }));
        }

        /// <summary>
        /// Runs the action on the library thread and waits for it; on that thread it runs at once.
        /// </summary>
        public void Invoke(Action<MediaLibrary> action, DispatcherPriority priority)
        {
            if (this.dispatcher.CheckAccess())
            {
                action(this.library);
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                this.dispatcher.BeginInvoke(priority, (Action)(() =>
                {
                    try
                    {
                        action(this.library);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }

                    done.Set();
                }));
                done.WaitOne();
            }

            if (error != null)
            {
                throw new InvalidOperationException("The library action failed.", error);
            }
        }

        /// <summary>
        /// Checks the drives, marks the drive state known and raises DriveStateUpdated. Done on start; tests call
        /// it again.
        /// </summary>
        public void BeginUpdateDriveState()
        {
            this.BeginInvoke(mediaLibrary =>
            {
                mediaLibrary.RefreshDrives();
                mediaLibrary.IsDriveStateUpdated = true;
                this.DriveStateUpdated?.Invoke(this, EventArgs.Empty);
            });
        }

        public void BeginUpdateNetworkDrives()
        {
            this.BeginInvoke(mediaLibrary =>
            {
                foreach (var drive in mediaLibrary.RefreshDrives())
                {
                    this.OnDeviceChanged(new MediaLibraryDeviceChangedEventArgs(drive));
                }
            });
        }

        /// <summary>
        /// Raises DeviceChanged: the library does so for each drive whose state changed, tests with their own argument.
        /// </summary>
        public void OnDeviceChanged(MediaLibraryDeviceChangedEventArgs e)
        {
            this.DeviceChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises FilesChanged: the library does so for the entries its tasks change, tests with their own argument.
        /// </summary>
        public void OnFilesChanged(MediaLibraryFilesChangedEventArgs e)
        {
            this.FilesChanged?.Invoke(this, e);
        }

        public void OnContentUpgraded(UpgradeContent content)
        {
            this.Invoke(mediaLibrary => mediaLibrary.UpgradedContents.Add(content), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Adds each entry that the metadata store lacks, then calls done.
        /// </summary>
        public void SmmSynchronize(EventHandler done)
        {
            this.BeginInvoke(mediaLibrary =>
            {
                this.SynchronizeCount++;
                foreach (var entry in mediaLibrary.Entries)
                {
                    Stores.GlobalMetadataProvider.Add(new MediaPath(entry.Uri, false));
                }

                done(this, EventArgs.Empty);
            });
        }

        public void SmmThumbnailUpgrade(ThumbnailStore provider)
        {
            System.Diagnostics.Trace.TraceInformation("thumbnail store upgrade checked");
        }

        internal void OnFileScannerSettingsChanged()
        {
            this.FileScannerSettingsChanged?.Invoke(this.library, EventArgs.Empty);
        }

        internal void OnIndexedFoldersChanged(IndexedFoldersChangedEventArgs e)
        {
            this.IndexedFoldersChanged?.Invoke(this, e);
        }
    }

    /// <summary>
    /// The library's data. Used on the adapter's dispatcher thread only.
    /// </summary>
    public class MediaLibrary
    {
        private FileScannerSettings fileScannerSettings = new FileScannerSettings();

        internal MediaLibrary(LibraryAdapter adapter)
        {
            this.Adapter = adapter;
            this.IndexedFolders = new IndexedFolderCollection(this);
            this.Entities = new LibraryEntities();
            this.Drives = new List<Drive> { new Drive(Path.GetPathRoot(Environment.CurrentDirectory)) };
            this.Entries = new List<FileEntry>();
            this.UpgradedContents = new HashSet<UpgradeContent>();
            this.ChangeIndexesCausedByMe = new List<long>();
        }

        public FileScannerSettings FileScannerSettings
        {
            get
            {
                return this.fileScannerSettings;
            }

            set
            {
                this.fileScannerSettings = value;
                this.Adapter.OnFileScannerSettingsChanged();
            }
        }

        public bool IsDriveStateUpdated { get; set; }

        public IndexedFolderCollection IndexedFolders { get; private set; }

        public LibraryEntities Entities { get; private set; }

        /// <summary>
        /// The drives: the file system root, and those a test adds; each is connected while its root exists.
        /// </summary>
        public List<Drive> Drives { get; private set; }

        /// <summary>
        /// The library's files (read by the example and tests).
        /// </summary>
        public List<FileEntry> Entries { get; private set; }

        /// <summary>
        /// The contents recorded as upgraded (read by tests).
        /// </summary>
        public HashSet<UpgradeContent> UpgradedContents { get; private set; }

        /// <summary>
        /// The change indexes kept by AddToGmdsChangeIndexSetsCausedByMe (read by tests).
        /// </summary>
        public List<long> ChangeIndexesCausedByMe { get; private set; }

        internal LibraryAdapter Adapter { get; private set; }

        public void Save(bool notify)
        {
            this.IndexedFolders.SaveChanges(notify);
        }

        public Drive FindConnectedDrive(string driveName)
        {
            return this.Drives.FirstOrDefault(drive => drive.IsConnected && string.Equals(drive.DriveName, driveName, StringComparison.OrdinalIgnoreCase));
        }

        public void AddToGmdsChangeIndexSetsCausedByMe(IEnumerable<long> changeIndexes)
        {
            this.ChangeIndexesCausedByMe.AddRange(changeIndexes);
        }

        internal IList<Drive> RefreshDrives()
        {
            return this.Drives.Where(drive => drive.Refresh()).ToList();
        }

        /// <summary>
        /// Adds or updates the entry of an indexed file.
        /// </summary>
        internal void Update(Drive drive, IFileInfo file)
        {
            var entry = this.Entries.FirstOrDefault(item => item.Uri == file.Uri);
            var changedProperties = new List<string>();
            if (entry == null)
            {
                entry = new FileEntry { Uri = file.Uri, Drive = drive };
                this.Entries.Add(entry);
                changedProperties.Add("Uri");
            }

            if (entry.Length != file.Length || entry.LastWriteTimeUtc != file.LastWriteTimeUtc)
            {
                // New content needs a new thumbnail.
                entry.Length = file.Length;
                entry.LastWriteTimeUtc = file.LastWriteTimeUtc;
                entry.HasThumbnail = false;
                changedProperties.AddRange(new[] { "Length", "LastWriteTimeUtc", "HasThumbnail" });
            }

            this.OnModified(new[] { entry }, changedProperties.ToArray());
        }

        internal void Remove(ICollection<FileEntry> entries)
        {
            this.Entries.RemoveAll(entries.Contains);
            if (entries.Any())
            {
                this.Adapter.OnFilesChanged(new MediaLibraryFilesChangedEventArgs(entries.Select(entry => new FileChange(entry.Uri)), null));
            }
        }

        /// <summary>
        /// Moves the entries at and below oldPath to newPath.
        /// </summary>
        internal void Move(string oldPath, string newPath)
        {
            var moved = this.Entries.Where(entry => entry.Uri.LocalPath.IsInsideFolder(oldPath)).ToList();
            moved.ForEach(entry => entry.Uri = new Uri(newPath + entry.Uri.LocalPath.Substring(oldPath.Length)));
            this.OnModified(moved, "Uri");
        }

        internal void SetThumbnails(ICollection<FileEntry> entries, bool hasThumbnail)
        {
            var changed = entries.Where(entry => entry.HasThumbnail != hasThumbnail).ToList();
            changed.ForEach(entry => entry.HasThumbnail = hasThumbnail);
            this.OnModified(changed, "HasThumbnail");
        }

        private void OnModified(ICollection<FileEntry> entries, params string[] changedProperties)
        {
            if (entries.Any() && changedProperties.Any())
            {
                this.Adapter.OnFilesChanged(new MediaLibraryFilesChangedEventArgs(null, entries.Select(entry => new FileChange(entry.Uri, changedProperties))));
            }
        }
    }

    /// <summary>
    /// A file the library holds.
    /// </summary>
    public class FileEntry
    {
        public Uri Uri { get; internal set; }

        public Drive Drive { get; internal set; }

        public long Length { get; internal set; }

        public DateTime LastWriteTimeUtc { get; internal set; }

        public bool HasThumbnail { get; internal set; }
    }

    /// <summary>
    /// The library's tables: configuration rows and the media kinds the user set per folder (tests fill them).
    /// </summary>
    public class LibraryEntities
    {
        public LibraryEntities()
        {
            this.Configuration = new List<ConfigurationEntry>();
            this.FolderMediaKinds = new List<FolderMediaKindEntry>();
        }

        public List<ConfigurationEntry> Configuration { get; private set; }

        public List<FolderMediaKindEntry> FolderMediaKinds { get; private set; }
    }

    public class ConfigurationEntry
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// One media kind ("picture", "video" or "music") set for a folder, named by its drive and its path below the root.
    /// </summary>
    public class FolderMediaKindEntry
    {
        public string DriveName { get; set; }

        public string FolderName { get; set; }

        public string MediaKind { get; set; }
    }

    public class FileChange
    {
        public FileChange(Uri uri, params string[] changedProperties)
        {
            this.Uri = uri;
            this.ChangedProperties = changedProperties;
        }

        public Uri Uri { get; private set; }

        public IList<string> ChangedProperties { get; private set; }
    }

    public class MediaLibraryFilesChangedEventArgs : EventArgs
    {
        public MediaLibraryFilesChangedEventArgs(IEnumerable<FileChange> deleted, IEnumerable<FileChange> modified)
        {
            this.Deleted = (deleted ?? new FileChange[0]).ToArray();
            this.Modified = (modified ?? new FileChange[0]).ToArray();
        }

        public IEnumerable<FileChange> Deleted { get; private set; }

        public IEnumerable<FileChange> Modified { get; private set; }
    }

    public class MediaLibraryDeviceChangedEventArgs : EventArgs
    {
        public MediaLibraryDeviceChangedEventArgs(Drive drive)
        {
            this.Drive = drive;
        }

        public Drive Drive { get; private set; }
    }
}
