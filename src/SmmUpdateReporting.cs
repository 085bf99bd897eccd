/*
 * Keeps the global metadata store and the stream thumbnail store in step with file system changes
 * reported through a library adapter. When the adapter raises FilesChanged, deleted URIs are
 * turned into media paths on a pool thread. Any path under a protected folder is skipped, and the
 * rest are removed from metadata in one range delete and from thumbnails one object id at a time.
 * ReportDeletedFolder protects a folder instead of deleting it when the folder still exists or its
 * drive is disconnected, and ReportNewFolder removes that protection again. Renames go through
 * ReportItemRenamed, either singly or batched by ReportRenamedItems. Every change index the
 * metadata store returns is posted to the library on its dispatcher through
 * AddToGmdsChangeIndexSetsCausedByMe.
 */
namespace Elnolin.IndexingManager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Nero.FileScannerLib;
    using Nero.Framework.MediaLibrary;
    using Nero.Framework.MediaLibrary.Extensions;
    using Nero.Framework.MediaLibrary.FolderManagement;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.MediaLibrary.Utilities;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmContracts;

    using Library;
    using Nero.Library.Helper;
    using Nero.MediaLibrary;
    using Nero.MediaLibrary.SmmComponents;

    using ElnolinExceptions;

    public class SmmUpdateReporting
    {
        /// <summary>
        /// Static, so it is shared by every instance and by the static rename methods. Each
        /// constructor call replaces it, so ReportRenamedItems and ReportItemRenamed use the
        /// adapter of the most recently built instance and need one instance to have been built
        /// first.
        /// </summary>
        private static LibraryAdapter libraryAdapter;
        /// <summary>
        /// Paths whose file deletions the FilesChanged handler skips. ReportDeletedFolder adds to
        /// it, ReportNewFolder removes from it and a pool thread reads it, so every access locks
        /// the set itself; an exact duplicate add is absorbed by the set.
        /// </summary>
        private HashSet<string> protectedFolders = new HashSet<string>();

        /// <summary>
        /// Initializes a new instance of the SmmUpdateReporting class.
        /// </summary>
        public SmmUpdateReporting(LibraryAdapter libraryAdapter)
        {
            if (libraryAdapter == null)
            {
                throw new ArgumentNullException(nameof(libraryAdapter));
            }

            SmmUpdateReporting.libraryAdapter = libraryAdapter;
            // The field is assigned before the handler is attached, so the handler's use of
            // libraryAdapter always finds it set.
            libraryAdapter.FilesChanged += this.MediaLibrary_FilesChanged;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void MediaLibrary_FilesChanged(object sender, MediaLibraryFilesChangedEventArgs e)
        {
            // Only deletions are acted on; other changes carried by the event are ignored here.
            if (e.Deleted.Any())
            {
                // Items with a null Uri are dropped. The array is built on the raising thread, so
                // the work item gets a fixed list of URIs and not the event arguments.
                Uri[] fileUris
                        = e.Deleted.Where(file => file.Uri != null)
                        .Select(file => file.Uri)
                        .ToArray();

                SimpleTaskThreadPool.QueueUserWorkItem(
                    () =>
                        {
                            // protectedFolders is read here on a pool thread while
                            // ReportDeletedFolder and ReportNewFolder may change it on another
                            // thread, so it is copied under its lock.
                            string[] folders;
                            lock (this.protectedFolders)
                            {
                                folders = this.protectedFolders.ToArray();
                            }

                            var paths = new List<IMediaPath>();
                            foreach (var uri in fileUris)
                            {
                                // Exclude folders which we can't catch with the FSW yet, but will receive a deleted event (dsp #1944).
                                if (uri.IsFile && folders.Any(folder => uri.LocalPath.IsInsideFolder(folder)))
                                {
                                    continue;
                                }

                                try
                                {
                                    // Deleted items are all built as non-directory paths. A URI
                                    // that fails to convert is traced and left out, so the
                                    // remaining paths are still deleted.
                                    paths.Add(new MediaPath(uri, false));
                                }
                                catch (Exception ex)
                                {
                                    MHStackTrace.Instance.Trace(ex);
                                }
                            }

                            // If every URI was filtered out or failed, neither store is touched.
                            if (paths.Any())
                            {
                                // One range delete covers the whole batch. The change indexes it
                                // returns are recorded on the library's dispatcher at Normal
                                // priority.
                                var changeIndexes = GlobalMetadataProvider.DeleteRange(paths);
                                libraryAdapter.Invoke(
                                    ml => ml.AddToGmdsChangeIndexSetsCausedByMe(changeIndexes), 
                                    System.Windows.Threading.DispatcherPriority.Normal);

                                // The object ids come from the same path list, so the thumbnails
                                // deleted correspond to the metadata just removed.
                                var objectIds = paths.GetObjectIds();

                                // The try is inside the loop, so one thumbnail failure does not
                                // skip deleting the remaining thumbnails.
                                foreach (var objectId in objectIds)
                                {
                                    try
                                    {
                                        GlobalStreamThumbnailProvider.Delete(objectId);
                                    }
                                    catch (Nero.Framework.SmmBasics.ThumbnailProviderException ex)
                                    {
                                        // Only ThumbnailProviderException is handled per id; other
                                        // exception types are not caught here.
                                        MediaLibraries.ProcessSmmException(ex);
                                    }
                                }
                            }
                        });
            }
        }

        /// <summary>
        /// Called by removed notification
        /// </summary>
        /// <param name="folder">Folder that was removed</param>
        public void ReportDeletedFolder(IndexedFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            // Two cases keep the metadata: the folder still exists on disk, or its drive is
            // disconnected, so the deletion cannot be confirmed. The path is then remembered, and
            // later file delete events under it are skipped by the FilesChanged handler.
            if (System.IO.Directory.Exists(folder.FolderPath) || folder.Drive.IsConnected == false)
            {
                // Yes, seriously - sometimes FSW does not list deleted folders.
                lock (this.protectedFolders)
                {
                    this.protectedFolders.Add(folder.FolderPath);
                }

                return;
            }

            var folderName = folder.FolderPath.GetLocalFolderNamePart()
                                    .RemoveTrailingDirectorySeparator();

            // The media path combines the drive's deserialized volume id with the folder name
            // part; true marks it as a directory.
            IMediaPath mediaPath = MediaPath.CreateFromWindowsPath(
                VolumeDescriptor.Deserialize(folder.Drive.VolumeId),
                folderName,
                true);

            // A single delete yields one change index, which is recorded the same way as in the
            // batch case.
            long changeIndex = GlobalMetadataProvider.Delete(mediaPath);
            libraryAdapter.Invoke(
                ml => ml.AddToGmdsChangeIndexSetsCausedByMe(new[] { changeIndex }), 
                System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Called by added notification
        /// </summary>
        /// <param name="folder">Folder that was added</param>
        public void ReportNewFolder(IndexedFolder folder)
        {
            // Matches the folder and the paths below it the way the delete filter does, ignoring
            // case. ToArray avoids changing the set while enumerating it.
            lock (this.protectedFolders)
            {
                // A folder that is added back clears its own protection and any protection below
                // it, so deletes under it are processed again.
                foreach (var path in this.protectedFolders.Where(path => path.IsInsideFolder(folder.FolderPath))
                            .ToArray())
                {
                    this.protectedFolders.Remove(path);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public static void ReportRenamedItems(IEnumerable<FileUpdateInfo> fileUpdateInfos)
        {
            if (fileUpdateInfos == null)
            {
                throw new ArgumentNullException(nameof(fileUpdateInfos));
            }

            var changeIndexes = new List<long>();

            // Each item has its own try, so a failing entry is traced and the remaining entries
            // are still renamed.
            foreach (var renamedItem in fileUpdateInfos)
            {
                try
                {
                    // The directory test uses the new location, because the item has already
                    // moved. The old path gets the same flag.
                    bool isDirectory = System.IO.Directory.Exists(renamedItem.FileUri.LocalPath);
                    MediaPath oldMediaPath = new MediaPath(renamedItem.OldFileUri, isDirectory);
                    MediaPath newMediaPath = new MediaPath(renamedItem.FileUri, isDirectory);

                    // Entries whose old and new paths match are skipped, with no store calls.
                    if (oldMediaPath.Matches(newMediaPath) == false)
                    {
                        // false stops ReportItemRenamed from posting each index; they are posted
                        // together below in one dispatcher call, all but the -1 of a failed rename.
                        long changeIndex = ReportItemRenamed(oldMediaPath, newMediaPath, false);
                        if (changeIndex != -1)
                        {
                            changeIndexes.Add(changeIndex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MHStackTrace.Instance.Trace(ex);
                }
            }

            // All collected indexes go out in one dispatcher call, and no call is made when there
            // are none.
            if (changeIndexes.Any())
            {
                libraryAdapter.Invoke(
                    ml => ml.AddToGmdsChangeIndexSetsCausedByMe(changeIndexes),
                    System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        internal static long ReportItemRenamed(IMediaPath oldMediaPath, IMediaPath newMediaPath, bool saveChangeIndex = true)
        {
            // -1 is returned when the rename fails with an SmmException or when the store reports
            // no change; callers that collect the result must leave -1 out.
            long changeIndex = -1;

            try
            {
                changeIndex = GlobalMetadataProvider.Rename(oldMediaPath, newMediaPath);
                // The thumbnail rename runs even when the metadata rename returned -1.
                GlobalStreamThumbnailProvider.Rename(oldMediaPath, newMediaPath);

                // The post happens after the thumbnail rename. If that rename throws SmmException,
                // the metadata index is still returned but is not posted here.
                if (changeIndex != -1 && saveChangeIndex)
                {
                    libraryAdapter.Invoke(
                        ml => ml.AddToGmdsChangeIndexSetsCausedByMe(new[] { changeIndex }),
                        System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
            catch (SmmException ex)
            {
                // Trace.Fail reports the exception to the trace listeners before it is processed.
                // Exceptions other than SmmException propagate to the caller, which
                // ReportRenamedItems catches per item.
                System.Diagnostics.Trace.Fail(ex.ToString());
                MediaLibraries.ProcessSmmException(ex);
            }

            return changeIndex;
        }
    }
}
