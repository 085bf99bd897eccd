// Stand-in for the watcher service's COM interop library (KwikFileWatcherServiceLib): the service interface and a
// class of the service that keeps the folders it watches. The service itself, which watches the disk for other
// programs, is not rebuilt.
namespace KwikFileWatcherServiceLib
{
    using System.Collections.Generic;

    public interface IKwikFSWatcher
    {
        void AddWatchedFolder(string folderPath);

        void RemoveWatchedFolder(string folderPath);
    }

    public class KwikFSWatcherClass : IKwikFSWatcher
    {
        /// <summary>
        /// One service serves every client, so the folders are kept once.
        /// </summary>
        private static readonly List<string> watchedFolders = new List<string>();

        /// <summary>
        /// The folders the service watches (read by tests).
        /// </summary>
        public static IList<string> WatchedFolders
        {
            get
            {
                lock (watchedFolders)
                {
                    return watchedFolders.ToArray();
                }
            }
        }

        public void AddWatchedFolder(string folderPath)
        {
            lock (watchedFolders)
            {
                watchedFolders.Remove(folderPath);
                watchedFolders.Add(folderPath);
            }
        }

        public void RemoveWatchedFolder(string folderPath)
        {
            lock (watchedFolders)
            {
                watchedFolders.Remove(folderPath);
            }
        }
    }
}
