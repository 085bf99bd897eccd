// Stand-in for the host's file scanner library (namespace Nero.FileScannerLib): the file-system interfaces, tasks,
// their scheduler, and the library tasks, which index real files into the in-memory library. Thumbnail tasks mark
// entries and record them in the thumbnail store: no image is rendered. The upgrade, licence and tag parser tasks
// are plain: they trace and complete.
namespace Nero.FileScannerLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;
    using Nero.Framework.GlobalMetadataProvider;
    using Nero.Framework.MediaLibrary.Extensions;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.MediaLibrary.Utilities;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmContracts;
    using Nero.MediaLibrary;
    using Drive = Nero.Framework.MediaLibrary.Drive;
    using MediaLibrary = Nero.MediaLibrary.MediaLibrary;

    public interface IFileSystem
    {
        IEnumerable<IDirectoryInfo> GetDirectoriesRecursive(Uri rootFolder);

        Uri GetDirectoryName(Uri uri);

        string GetLocalizedFolderName(Uri uri);

        bool DirectoryExists(Uri uri);

        IFileInfo GetFileInfo(Uri uri);

        bool FileExists(Uri uri);

        bool IsInSystemFolder(Uri uri);

        bool IsDriveReady(Uri uri);
    }

    public interface IDirectoryInfo
    {
        Uri Uri { get; }

        string Name { get; }

        IEnumerable<IFileInfo> GetFiles();
    }

    public interface IFileInfo
    {
        Uri Uri { get; }

        string Name { get; }

        string Extension { get; }

        long Length { get; }

        bool Exists { get; }

        DateTime LastWriteTimeUtc { get; }

        DateTime CreationTimeUtc { get; }

        bool IsSystemOrHidden { get; }

        bool IsDriveReady { get; }

        void Delete();
    }

    public enum TaskSate
    {
        Waiting,
        InProgress,
        Finished,
    }

    public enum UpgradeContent
    {
        TnUpgrade,
        TagUpgrade,
        MimeType,
        TimeSource,
        GPSInfo,
    }

    public enum TagParserTaskType
    {
        Default,
        RescanMediaLibrary,
        Last,
    }

    public class TaskStateChangedEventArgs : EventArgs
    {
        public TaskStateChangedEventArgs(TaskSate taskState)
        {
            this.TaskState = taskState;
        }

        public TaskSate TaskState { get; private set; }
    }

    public class TaskCompletedEventArgs : EventArgs
    {
        public TaskCompletedEventArgs(Task task)
        {
            this.Task = task;
        }

        public Task Task { get; private set; }
    }

    /// <summary>
    /// Work for the scheduler, done in steps; once aborted it stops at the next step.
    /// </summary>
    public abstract class Task
    {
        protected Task(LibraryAdapter adapter, IFileSystem fileSystem = null, int priority = 0)
        {
            this.Adapter = adapter;
            this.FileSystem = fileSystem;
            this.Priority = priority;
        }

        public event EventHandler<TaskStateChangedEventArgs> StateChanged;

        public event EventHandler<TaskCompletedEventArgs> Completed;

        public int Priority { get; private set; }

        public bool HasStarted { get; private set; }

        public bool IsAborted { get; private set; }

        protected LibraryAdapter Adapter { get; private set; }

        protected IFileSystem FileSystem { get; private set; }

        public void Abort()
        {
            this.IsAborted = true;
        }

        /// <summary>
        /// Runs on the scheduler thread; a task aborted before it started only finishes.
        /// </summary>
        internal void Execute()
        {
            if (!this.IsAborted)
            {
                this.HasStarted = true;
                this.StateChanged?.Invoke(this, new TaskStateChangedEventArgs(TaskSate.InProgress));
                try
                {
                    var steps = this.Steps().GetEnumerator();
                    while (!this.IsAborted && steps.MoveNext())
                    {
                    }
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
            }

            this.StateChanged?.Invoke(this, new TaskStateChangedEventArgs(TaskSate.Finished));
            this.Completed?.Invoke(this, new TaskCompletedEventArgs(this));
        }

        /// <summary>
        /// The work, a step at each item. A plain task counts the entries it would go over, on the library thread,
        /// traces and completes; so code on that thread that queued it subscribes to it before it completes.
        /// </summary>
        protected virtual IEnumerable Steps()
        {
            int count = 0;
            if (this.Adapter != null)
            {
                this.InLibrary(mediaLibrary => count = mediaLibrary.Entries.Count);
            }

            System.Diagnostics.Trace.TraceInformation(this.GetType().Name + " over " + count + " entries");
            yield break;
        }

        protected void InLibrary(Action<MediaLibrary> action)
        {
            this.Adapter.Invoke(action, DispatcherPriority.Normal);
        }
    }

    /// <summary>
    /// Runs tasks one at a time on its own thread: aborted ones first (they only finish), then the highest
    /// priority, then in order.
    /// </summary>
    public class TaskScheduler
    {
        private readonly List<Task> queue = new List<Task>();

        public TaskScheduler()
        {
            new Thread(this.Work) { IsBackground = true, Name = "task scheduler" }.Start();
        }

        public void Add(Task task)
        {
            lock (this.queue)
            {
                this.queue.Add(task);
                Monitor.Pulse(this.queue);
            }
        }

        /// <summary>
        /// Aborts the task; a queued one is taken out and still gets Finished and Completed.
        /// </summary>
        public void Remove(Task task)
        {
            lock (this.queue)
            {
                task.Abort();
                Monitor.Pulse(this.queue);
            }
        }

        private void Work()
        {
            while (true)
            {
                Task next;
                lock (this.queue)
                {
                    while (this.queue.Count == 0)
                    {
                        Monitor.Wait(this.queue);
                    }

                    next = this.queue.OrderByDescending(task => task.IsAborted).ThenByDescending(task => task.Priority).First();
                    this.queue.Remove(next);
                }

                next.Execute();
            }
        }
    }

    public class FileScannerSettings
    {
        private readonly string[] extensions =
        {
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff",
            ".mp4", ".avi", ".mov", ".mkv", ".wmv", ".mpg",
            ".mp3", ".wav", ".wma", ".flac", ".m4a", ".ogg",
        };

        internal bool Accepts(IFileInfo file)
        {
            return !file.IsSystemOrHidden && this.extensions.Contains(file.Extension, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class FileUpdateInfo
    {
        public FileUpdateInfo(Drive drive, Uri fileUri, Uri oldFileUri = null)
        {
            this.Drive = drive;
            this.FileUri = fileUri;
            this.OldFileUri = oldFileUri;
        }

        public Drive Drive { get; private set; }

        public Uri FileUri { get; private set; }

        public Uri OldFileUri { get; private set; }
    }

    /// <summary>
    /// Indexes the accepted, visible files it reads into library entries and metadata-store paths.
    /// </summary>
    public abstract class ScanningTask : Task
    {
        private readonly FileScannerSettings settings;

        protected ScanningTask(LibraryAdapter adapter, IFileSystem fileSystem, Drive drive, FileScannerSettings settings)
            : base(adapter, fileSystem)
        {
            this.Drive = drive;
            this.settings = settings;
        }

        public Drive Drive { get; private set; }

        protected IEnumerable Walk(Uri folder)
        {
            foreach (var directory in this.FileSystem.GetDirectoriesRecursive(folder))
            {
                foreach (var file in directory.GetFiles())
                {
                    this.Index(file);
                    yield return file;
                }
            }
        }

        protected void Index(IFileInfo file)
        {
            if (this.settings.Accepts(file))
            {
                this.InLibrary(mediaLibrary => mediaLibrary.Update(this.Drive, file));
                SmmComponents.GlobalMetadataProvider.Add(new MediaPath(file.Uri, false));
            }
        }
    }

    public class FileScannerTask : ScanningTask
    {
        public FileScannerTask(LibraryAdapter adapter, Drive drive, Uri rootFolder, IFileSystem fileSystem, FileScannerSettings settings)
            : base(adapter, fileSystem, drive, settings)
        {
            this.RootFolder = rootFolder;
        }

        public Uri RootFolder { get; private set; }

        protected override IEnumerable Steps()
        {
            return this.Walk(this.RootFolder);
        }
    }

    /// <summary>
    /// Reads the given files again; a folder is walked.
    /// </summary>
    public class UpdateFilesTask : ScanningTask
    {
        private readonly FileUpdateInfo[] files;

        public UpdateFilesTask(LibraryAdapter adapter, IFileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files, FileScannerSettings settings)
            : base(adapter, fileSystem, drive, settings)
        {
            this.files = files.ToArray();
        }

        protected override IEnumerable Steps()
        {
            foreach (var info in this.files)
            {
                if (this.FileSystem.DirectoryExists(info.FileUri))
                {
                    foreach (var step in this.Walk(info.FileUri))
                    {
                        yield return step;
                    }

                    continue;
                }

                var file = this.FileSystem.GetFileInfo(info.FileUri);
                if (file != null && file.Exists)
                {
                    this.Index(file);
                }

                yield return info;
            }
        }
    }

    /// <summary>
    /// Changes the library's entries for each given file, a step at each.
    /// </summary>
    public abstract class FileEntriesTask : Task
    {
        private readonly FileUpdateInfo[] files;

        protected FileEntriesTask(LibraryAdapter adapter, IFileSystem fileSystem, IEnumerable<FileUpdateInfo> files)
            : base(adapter, fileSystem)
        {
            this.files = files.ToArray();
        }

        protected abstract void Apply(MediaLibrary mediaLibrary, FileUpdateInfo file);

        protected override IEnumerable Steps()
        {
            foreach (var info in this.files)
            {
                this.InLibrary(mediaLibrary => this.Apply(mediaLibrary, info));
                yield return info;
            }
        }
    }

    /// <summary>
    /// Removes the entries at and below the given paths whose files are gone.
    /// </summary>
    public class DeleteEntriesTask : FileEntriesTask
    {
        public DeleteEntriesTask(LibraryAdapter adapter, IFileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files)
            : base(adapter, fileSystem, files)
        {
        }

        protected override void Apply(MediaLibrary mediaLibrary, FileUpdateInfo file)
        {
            mediaLibrary.Remove(mediaLibrary.Entries
                .Where(entry => entry.Uri.LocalPath.IsInsideFolder(file.FileUri.LocalPath) && !this.FileSystem.FileExists(entry.Uri)).ToList());
        }
    }

    /// <summary>
    /// Moves the entries at and below each old path to the new one.
    /// </summary>
    public class RenameEntriesTask : FileEntriesTask
    {
        public RenameEntriesTask(LibraryAdapter adapter, IFileSystem fileSystem, Drive drive, IEnumerable<FileUpdateInfo> files)
            : base(adapter, fileSystem, files)
        {
        }

        protected override void Apply(MediaLibrary mediaLibrary, FileUpdateInfo file)
        {
            mediaLibrary.Move(file.OldFileUri.LocalPath, file.FileUri.LocalPath);
        }
    }

    /// <summary>
    /// Removes the entries whose files are gone or that lie in no indexed folder.
    /// </summary>
    public class CleanupTask : Task
    {
        public CleanupTask(LibraryAdapter adapter, IFileSystem fileSystem)
            : base(adapter, fileSystem)
        {
        }

        protected override IEnumerable Steps()
        {
            this.InLibrary(mediaLibrary => mediaLibrary.Remove(mediaLibrary.Entries
                .Where(entry => !this.FileSystem.FileExists(entry.Uri) || !mediaLibrary.IndexedFolders.Any(folder => entry.Uri.LocalPath.IsInsideFolder(folder.FolderPath))).ToList()));
            yield break;
        }
    }

    /// <summary>
    /// Marks the entries (of one drive, or all) that lack a thumbnail, a chunk at a time, and records them in the
    /// thumbnail store.
    /// </summary>
    public class ThumbnailExtractionTask : Task
    {
        private readonly Drive drive;
        private readonly int chunkSize;

        public ThumbnailExtractionTask(LibraryAdapter adapter, IFileSystem fileSystem, int chunkSize, bool isMulticoreSupport)
            : this(adapter, fileSystem, null, chunkSize, isMulticoreSupport)
        {
        }

        public ThumbnailExtractionTask(LibraryAdapter adapter, IFileSystem fileSystem, Drive drive, int chunkSize, bool isMulticoreSupport)
            : base(adapter, fileSystem)
        {
            this.drive = drive;
            this.chunkSize = chunkSize;
        }

        protected override IEnumerable Steps()
        {
            while (true)
            {
                FileEntry[] chunk = null;
                this.InLibrary(mediaLibrary => chunk = mediaLibrary.Entries.Where(entry => !entry.HasThumbnail && (this.drive == null || entry.Drive == this.drive)).Take(this.chunkSize).ToArray());
                if (chunk.Length == 0)
                {
                    yield break;
                }

                foreach (var objectId in chunk.Select(entry => (IMediaPath)new MediaPath(entry.Uri, false)).GetObjectIds())
                {
                    SmmComponents.GlobalThumbnailProvider.Add(objectId);
                }

                this.InLibrary(mediaLibrary => mediaLibrary.SetThumbnails(chunk, true));
                yield return chunk;
            }
        }
    }

    public class ResetThumbnailStateTask : Task
    {
        public ResetThumbnailStateTask(LibraryAdapter adapter)
            : base(adapter)
        {
        }

        protected override IEnumerable Steps()
        {
            this.InLibrary(mediaLibrary => mediaLibrary.SetThumbnails(mediaLibrary.Entries, false));
            yield break;
        }
    }

    public class ThumbnailUpgradeTask : Task
    {
        public ThumbnailUpgradeTask(LibraryAdapter adapter)
            : base(adapter)
        {
        }
    }

    public class MimeTypeUpgradeTask : Task
    {
        public MimeTypeUpgradeTask(LibraryAdapter adapter)
            : base(adapter)
        {
        }
    }

    public class TimeSourceUpdateTask : Task
    {
        public TimeSourceUpdateTask(LibraryAdapter adapter)
            : base(adapter)
        {
        }
    }

    public class GPSInfoUpgradeTask : Task
    {
        public GPSInfoUpgradeTask(LibraryAdapter adapter)
            : base(adapter)
        {
        }
    }

    public class LicenseHasChangedTask : Task
    {
        public LicenseHasChangedTask(int priority, MetadataStore metadataProvider)
            : base(null, null, priority)
        {
        }
    }

    public class TagParserTask : Task
    {
        public TagParserTask(LibraryAdapter adapter)
            : base(adapter)
        {
        }
    }

    /// <summary>
    /// Place analysis, a licensed feature. IsLicensed is its licence check and no licence is held here.
    /// </summary>
    public class PlaceAnalyzeTask : Task
    {
        public PlaceAnalyzeTask(LibraryAdapter adapter, int placeMatchParameter)
            : base(adapter)
        {
        }

        public static bool IsLicensed
        {
            get { return false; }
        }
    }
}
