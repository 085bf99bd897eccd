// Stand-in for the host's aggregating file-system watcher (namespace Nero.MediaLibrary.FileSystemWatcher): one
// System.IO.FileSystemWatcher per folder, subfolders included; the events that arrive within a short quiet period
// are raised together as one ItemsChanged through the given dispatcher.
namespace Nero.MediaLibrary.FileSystemWatcher
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;

    public class AggregatedFileSystemEventArgs : FileSystemEventArgs
    {
        public AggregatedFileSystemEventArgs(IEnumerable<FileSystemEventArgs> items)
            : base(WatcherChangeTypes.All, string.Empty, null)
        {
            this.FileSystemEventArgs = items.ToArray();
        }

        public IEnumerable<FileSystemEventArgs> FileSystemEventArgs { get; private set; }
    }

    public class AggregatingFileSystemWatcher
    {
        private const int QuietPeriod = 300;
        private static readonly List<AggregatingFileSystemWatcher> liveWatchers = new List<AggregatingFileSystemWatcher>();
        private readonly Dispatcher dispatcher;
        private readonly Dictionary<string, System.IO.FileSystemWatcher> watchers = new Dictionary<string, System.IO.FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        private readonly List<FileSystemEventArgs> pending = new List<FileSystemEventArgs>();
        private readonly Timer quietTimer;

        public AggregatingFileSystemWatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            this.quietTimer = new Timer(state => this.RaisePending());
            lock (liveWatchers)
            {
                liveWatchers.Add(this);
            }
        }

        public event EventHandler<AggregatedFileSystemEventArgs> ItemsChanged;

        public event EventHandler<EventArgs> DrivesDisconnected;

        /// <summary>
        /// The folders that the live watchers watch (read by tests).
        /// </summary>
        public static IList<string> WatchedFolders
        {
            get
            {
                lock (liveWatchers)
                {
                    return liveWatchers.SelectMany(watcher => watcher.Folders).ToArray();
                }
            }
        }

        private IEnumerable<string> Folders
        {
            get
            {
                lock (this.watchers)
                {
                    return this.watchers.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// Raises the batch through every live watcher, as if the file system had reported it: for tries and tests
        /// of renames, which Mono reports as a deletion and a creation.
        /// </summary>
        public static void RaiseItemsChanged(IEnumerable<FileSystemEventArgs> items)
        {
            lock (liveWatchers)
            {
                liveWatchers.ForEach(watcher => watcher.Raise(items.ToArray()));
            }
        }

        /// <summary>
        /// Raises DrivesDisconnected through every live watcher, as a watcher error does (for tests).
        /// </summary>
        public static void RaiseWatcherError()
        {
            lock (liveWatchers)
            {
                liveWatchers.ForEach(watcher => watcher.OnError(watcher, new ErrorEventArgs(new IOException("watcher stopped"))));
            }
        }

        public void AddFolder(string folderPath)
        {
            lock (this.watchers)
            {
                if (this.watchers.ContainsKey(folderPath) || !Directory.Exists(folderPath))
                {
                    return;
                }

                var watcher = new System.IO.FileSystemWatcher(folderPath) { IncludeSubdirectories = true };
                watcher.Created += this.OnItemChanged;
                watcher.Changed += this.OnItemChanged;
                watcher.Deleted += this.OnItemChanged;
                watcher.Renamed += this.OnItemChanged;
                watcher.Error += this.OnError;
                watcher.EnableRaisingEvents = true;
                this.watchers.Add(folderPath, watcher);
            }
        }

        public void RemoveFolder(string folderPath)
        {
            lock (this.watchers)
            {
                System.IO.FileSystemWatcher watcher;
                if (this.watchers.TryGetValue(folderPath, out watcher))
                {
                    watcher.Dispose();
                    this.watchers.Remove(folderPath);
                }
            }
        }

        private void OnItemChanged(object sender, FileSystemEventArgs e)
        {
            lock (this.pending)
            {
                this.pending.Add(e);
                this.quietTimer.Change(QuietPeriod, Timeout.Infinite);
            }
        }

        private void RaisePending()
        {
            FileSystemEventArgs[] items;
            lock (this.pending)
            {
                items = this.pending.ToArray();
                this.pending.Clear();
            }

            if (items.Length > 0)
            {
                this.Raise(items);
            }
        }

        private void Raise(FileSystemEventArgs[] items)
        {
            var e = new AggregatedFileSystemEventArgs(items);
            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => this.ItemsChanged?.Invoke(this, e)));
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => this.DrivesDisconnected?.Invoke(this, EventArgs.Empty)));
        }
    }
}
