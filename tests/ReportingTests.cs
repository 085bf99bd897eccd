/*
 * Tests how library changes reach the folder watchers and the global metadata and thumbnail
 * stores. Cases cover folder-list edits during a scan, file changes the watcher sees, deletions
 * below removed folders, argument checks, and coordinate changes without a licence. Stored and
 * ThumbnailId look paths up in the metadata store and in thumbnail object ids. Log and Gate
 * observe the tasks started.
 */
using System;
using System.IO;
using System.Linq;
using KwikFileWatcherServiceLib;
using Nero.FileScannerLib;
using Nero.Framework.GlobalMetadataProvider;
using Nero.Framework.MediaLibrary;
using Nero.Framework.MediaLibrary.Utilities;
using Nero.Framework.SmmBasics;
using Nero.Framework.SmmContracts;
using Nero.MediaLibrary;
using Nero.MediaLibrary.FileSystemWatcher;
using Xunit;
using MediaKind = Nero.Framework.SmmContracts.MediaLibrary.MediaKind;

namespace Elnolin.IndexingManager.Tests
{
    public class ReportingTests : LibraryTest
    {
        private static bool Stored(string file)
        {
            var path = new MediaPath(new Uri(file), false);
            // True when any path in the global metadata store matches file.
            return SmmComponents.GlobalMetadataProvider.Paths.Any(path.Matches);
        }

        private static string ThumbnailId(string file)
        {
            // Single fails the test unless exactly one object id comes back for the path.
            return new IMediaPath[] { new MediaPath(new Uri(file), false) }.GetObjectIds().Single();
        }

        private static void RaiseDeleted(params string[] uris)
        {
            // The URIs go in as the event's first change list, with null as the second.
            Host.Library.OnFilesChanged(new MediaLibraryFilesChangedEventArgs(uris.Select(uri => new FileChange(new Uri(uri))), null));
        }

        [Fact]
        public void NewRemovedChangedAndSupersededFoldersAreHandledEachTheirWay()
        {
            var changed = Host.Folder("fc-changed", "k.jpg");
            var removed = Host.Folder("fc-removed", "r.jpg");
            var inner = Host.Folder("fc-outer/inner", "i.jpg");
            // fc-outer is not indexed yet, but the indexed inner lies inside it. Both watchers
            // must already list the three indexed folders.
            var outer = Path.Combine(Host.Root, "fc-outer");
            Host.Index(true, changed, removed, inner);
            Host.WaitIdle();
            Assert.Subset(AggregatingFileSystemWatcher.WatchedFolders.ToHashSet(), new[] { changed, removed, inner }.ToHashSet());
            Assert.Subset(KwikFSWatcherClass.WatchedFolders.ToHashSet(), new[] { changed, removed, inner }.ToHashSet());

            // Holds removed's scanner as soon as it goes in progress, so the edits below happen
            // mid-scan.
            using (var log = new Log())
            using (var gate = new Gate(task => task is FileScannerTask && ((FileScannerTask)task).RootFolder.LocalPath == removed))
            {
                Manager.StartScanning();
                var scanner = gate.Wait();
                Directory.Delete(removed, true);
                // Stores a path under the deleted folder that the library never listed. It checks
                // that removing the folder also clears such paths from the store.
                SmmComponents.GlobalMetadataProvider.Add(new MediaPath(new Uri(removed + "/unlisted.jpg"), false));
                int changeIndexes = Host.InLibrary(mediaLibrary => mediaLibrary.ChangeIndexesCausedByMe.Count);
                int traced = Host.TraceCount;
                // One save removes removed, switches Video off for changed, and adds outer around
                // the indexed inner.
                Host.InLibrary(mediaLibrary =>
                {
                    mediaLibrary.IndexedFolders.Remove(mediaLibrary.IndexedFolders.First(folder => folder.FolderPath == removed));
                    mediaLibrary.IndexedFolders.First(folder => folder.FolderPath == changed).SetMediaKindScanned(MediaKind.Video, false);
                    mediaLibrary.IndexedFolders.Add(outer);
                    mediaLibrary.IndexedFolders.SaveChanges(true);
                });

                // The held scan is aborted, exactly one change index is added, and outer's folder
                // tags are checked.
                Assert.True(scanner.IsAborted);
                Assert.False(Stored(removed + "/unlisted.jpg"));
                Assert.Equal(changeIndexes + 1, Host.InLibrary(mediaLibrary => mediaLibrary.ChangeIndexesCausedByMe.Count));
                Assert.Contains("folder tags checked: " + outer, Host.TracesSince(traced));
                // From outer's scan on, the queue holds scans of outer then changed, two thumbnail
                // extractions and one cleanup.
                var queued = log.Started.SkipWhile(task => !(task is FileScannerTask scan && scan.RootFolder.LocalPath == outer)).ToList();
                Assert.Equal(new[] { outer, changed }, queued.OfType<FileScannerTask>().Select(task => task.RootFolder.LocalPath));
                Assert.Equal(2, queued.OfType<ThumbnailExtractionTask>().Count());
                Assert.Single(queued.OfType<CleanupTask>());
            }

            Host.WaitIdle();
            // outer takes inner's place in the index. The aggregating watcher drops inner, the
            // service watcher still lists it, and inner's file shows under outer as inner/i.jpg.
            Assert.Equal(new[] { changed, outer }, Host.InLibrary(mediaLibrary => mediaLibrary.IndexedFolders.Select(folder => folder.FolderPath).ToArray()));
            Assert.DoesNotContain(removed, AggregatingFileSystemWatcher.WatchedFolders);
            Assert.DoesNotContain(removed, KwikFSWatcherClass.WatchedFolders);
            Assert.DoesNotContain(inner, AggregatingFileSystemWatcher.WatchedFolders);
            Assert.Contains(inner, KwikFSWatcherClass.WatchedFolders);
            Assert.Equal(new[] { "inner/i.jpg" }, Host.Entries(outer));
        }

        [Fact]
        public void FileChangesSeenByTheWatcherUpdateTheLibraryAndTheStores()
        {
            var folder = Host.Folder("watched", "old.jpg");
            var file = Path.Combine(folder, "new.jpg");
            Host.Index(true, folder);
            Host.WaitIdle();

            using (var log = new Log())
            {
                // A new 5-byte file must reach the entries through the watcher, starting an
                // update, a thumbnail extraction and a queued tag parser.
                File.WriteAllText(file, "12345");
                Host.WaitUntil(() => Host.Entries(folder).Contains("new.jpg"));
                Host.WaitIdle();
                Assert.Contains(log.Started, task => task is UpdateFilesTask);
                Assert.Contains(log.Started, task => task is ThumbnailExtractionTask);
                Assert.Contains("tag parser task queued: Default", log.Traces);
            }

            Assert.True(Stored(file));
            Assert.Contains(ThumbnailId(file), SmmComponents.GlobalThumbnailProvider.ObjectIds);
            // Appending 3 bytes makes the file 8 long, so an entry of length 8 shows the change
            // was read.
            File.AppendAllText(file, "678");
            Host.WaitUntil(() => Host.InLibrary(mediaLibrary => mediaLibrary.Entries.Any(entry => entry.Uri.LocalPath == file && entry.Length == 8)));

            // The deletion must remove the entry, its metadata path and its thumbnail id.
            File.Delete(file);
            Host.WaitUntil(() => !Host.Entries(folder).Contains("new.jpg"));
            Host.WaitUntil(() => !Stored(file) && !SmmComponents.GlobalThumbnailProvider.ObjectIds.Contains(ThumbnailId(file)));

            // Mono reports no rename, so the watcher stand-in raises one; a path on an unknown drive is dropped.
            var moved = Path.Combine(folder, "moved.jpg");
            // Raises a rename of old.jpg to moved.jpg inside folder, together with a creation
            // outside any known drive. The entries must become exactly moved.jpg, the stores must
            // follow the new name, and no x.jpg entry may appear.
            AggregatingFileSystemWatcher.RaiseItemsChanged(new[]
            {
                new RenamedEventArgs(WatcherChangeTypes.Renamed, folder, "moved.jpg", "old.jpg"),
                new FileSystemEventArgs(WatcherChangeTypes.Created, @"Q:\elsewhere", "x.jpg"),
            });
            Host.WaitUntil(() => Host.Entries(folder).SequenceEqual(new[] { "moved.jpg" }));
            Assert.True(Stored(moved) && !Stored(Path.Combine(folder, "old.jpg")));
            Assert.Contains(ThumbnailId(moved), SmmComponents.GlobalThumbnailProvider.ObjectIds);
            Assert.DoesNotContain(Host.InLibrary(mediaLibrary => mediaLibrary.Entries.ToList()), entry => entry.Uri.LocalPath.EndsWith("x.jpg"));
        }

        [Fact]
        public void DeletionsBelowAProtectedFolderWaitUntilItIsAddedAgain()
        {
            var kept = Host.Folder("protected", "p.jpg");
            var offline = Path.Combine(Host.Root, "offline-drive", "photos");
            var other = Host.Folder("unprotected", "u.jpg");
            // Adds a drive at offline-drive whose photos folder is never created, so offline is
            // indexed but absent from disk.
            Host.InLibrary(mediaLibrary => mediaLibrary.Drives.Add(new Drive(Path.Combine(Host.Root, "offline-drive"))));
            Host.Index(true, kept, offline, other);
            Host.WaitIdle();
            foreach (var file in new[] { kept + "/p.jpg", offline + "/o.jpg", other + "/u.jpg" })
            {
                SmmComponents.GlobalMetadataProvider.Add(new MediaPath(new Uri(file), false));
            }

            Host.InLibrary(mediaLibrary =>
            {
                // Removes kept and offline from the index, leaving other.
                mediaLibrary.IndexedFolders.Where(folder => folder.FolderPath != other).ToList().ForEach(mediaLibrary.IndexedFolders.Remove);
                mediaLibrary.IndexedFolders.SaveChanges(true);
            });
            // Deletions are reported under all three folders plus a non-file URI. Only other's
            // path leaves the store, and kept's and offline's stay.
            RaiseDeleted("file://" + kept + "/p.jpg", "file://" + offline + "/o.jpg", "http://example.invalid/x.jpg", "file://" + other + "/u.jpg");
            Host.WaitUntil(() => !Stored(other + "/u.jpg"));
            Assert.True(Stored(kept + "/p.jpg") && Stored(offline + "/o.jpg"));

            // Once kept is indexed again, a second deletion report removes its path.
            Host.Index(true, kept);
            Host.WaitIdle();
            RaiseDeleted("file://" + kept + "/p.jpg");
            Host.WaitUntil(() => !Stored(kept + "/p.jpg"));
        }

        [Fact]
        public void ReportingRejectsNullsAndRecordsNoIndexForAnUnchangedPath()
        {
            Assert.Throws<ArgumentNullException>(() => new SmmUpdateReporting(null));
            Assert.Throws<ArgumentNullException>(() => new SmmUpdateReporting(Host.Library).ReportDeletedFolder(null));
            Assert.Throws<ArgumentNullException>(() => SmmUpdateReporting.ReportRenamedItems(null));

            var folder = Host.Folder("case");
            int changeIndexes = Host.InLibrary(mediaLibrary => mediaLibrary.ChangeIndexesCausedByMe.Count);
            // Old and new URIs differ only in letter case, which the test name treats as an
            // unchanged path, so no change index may be recorded.
            SmmUpdateReporting.ReportRenamedItems(new[] { new FileUpdateInfo(null, new Uri(folder + "/A.jpg"), new Uri(folder + "/a.jpg")) });
            Assert.Equal(changeIndexes, Host.InLibrary(mediaLibrary => mediaLibrary.ChangeIndexesCausedByMe.Count));
        }

        [Fact]
        public void CoordinateChangesQueueNoPlaceAnalysisWithoutALicence()
        {
            Assert.False(PlaceAnalyzeTask.IsLicensed);
            // A change of Latitude and Longitude on one file, passed as the event's second list.
            var moved = new MediaLibraryFilesChangedEventArgs(null, new[] { new FileChange(new Uri(Host.Root + "/g.jpg"), "Latitude", "Longitude") });
            using (var log = new Log())
            {
                // The first report arrives before the upgrade. The second arrives while the GPS
                // upgrade is held and after the library thread has drained, and Events must hold
                // only the upgrade's start.
                Host.Library.OnFilesChanged(moved);
                using (var gate = new Gate(task => task is GPSInfoUpgradeTask))
                {
                    Manager.MediaLibraryUpgrade(new[] { UpgradeContent.GPSInfo });
                    gate.Wait();
                    Host.InLibrary(mediaLibrary => { });
                    Host.Library.OnFilesChanged(moved);
                    Assert.Equal(new[] { "+GPSInfoUpgradeTask" }, log.Events);
                }

                Host.WaitIdle();
                // Once idle, no place analysis may have started from either report.
                Assert.DoesNotContain(log.Started, task => task is PlaceAnalyzeTask);
            }
        }
    }
}
