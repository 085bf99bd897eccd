/*
 * Tests how the manager reacts to per-folder media-kind choices, to resetting thumbnail marks with
 * a resume flag kept in settings, and to library upgrades. Kind choices are written straight into
 * the FolderMediaKinds table. A manager call follows, and Host.WaitIdle waits before results are
 * read. Log records which tasks start and finish. Gate holds a chosen task mid-run so the state in
 * between can be checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Elnolin.IndexingManager.Properties;
using Nero.FileScannerLib;
using Nero.MediaLibrary;
using Xunit;
using MediaKind = Nero.Framework.SmmContracts.MediaLibrary.MediaKind;

namespace Elnolin.IndexingManager.Tests
{
    public class FolderKindAndUpgradeTests : LibraryTest
    {
        /// <summary>
        /// The stored FolderName drops the path's first character under DriveName "/", so "/r/x" is
        /// kept as drive "/" with folder "r/x". The folder's old rows are removed first, so
        /// repeated calls replace the choice instead of adding duplicates.
        /// </summary>
        private static void SetKinds(MediaLibrary mediaLibrary, string folder, params string[] kinds)
        {
            mediaLibrary.Entities.FolderMediaKinds.RemoveAll(row => row.FolderName == folder.Substring(1));
            mediaLibrary.Entities.FolderMediaKinds.AddRange(kinds.Select(kind => new FolderMediaKindEntry { DriveName = "/", FolderName = folder.Substring(1), MediaKind = kind }));
        }

        /// <summary>
        /// Reload reads the saved settings again before the flag is read, so the result is what the
        /// manager persisted rather than a value held in this process.
        /// </summary>
        private static bool ResumeFlagOnDisk()
        {
            Settings.Default.Reload();
            return Settings.Default.ResumeResetThumbnailState;
        }

        [Fact]
        public void UpdateChangedFoldersSwitchesEachKindToTheUsersChoiceWithoutRescanning()
        {
            // Both folders are indexed without notice. The first then has Image switched off and
            // saved; its choice asks for picture and music, and the second's asks for all three
            // kinds.
            var folders = Host.Index(false, Host.Folder("kinds-some"), Host.Folder("kinds-all"));
            Host.InLibrary(mediaLibrary =>
            {
                folders[0].SetMediaKindScanned(MediaKind.Image, false);
                folders[0].SaveChanges(mediaLibrary);
                SetKinds(mediaLibrary, folders[0].FolderPath, "picture", "music");
                SetKinds(mediaLibrary, folders[1].FolderPath, "picture", "video", "music");
            });

            // An empty Events list means no task started or completed and no scan began, so only
            // the kinds themselves may change.
            using (var log = new Log())
            {
                Manager.UpdateChangedFolders();
                Host.WaitIdle();
                Assert.Empty(log.Events);
            }

            // The first folder ends with exactly Image and Audio (picture and music) and no
            // unsaved changes, so the update saved itself. The second keeps all three kinds.
            Assert.Equal(new[] { MediaKind.Image, MediaKind.Audio }, folders[0].ScannedMediaKinds.OrderBy(kind => kind).ToArray());
            Assert.False(folders[0].HasUnsavedChanges);
            Assert.Equal(3, folders[1].ScannedMediaKinds.Count());
        }

        [Fact]
        public void RescanChangedFolderScansChangedFoldersAndExtractsForVisibleOnes()
        {
            var folders = Host.Index(false, Host.Folder("rescan-shown", "s.jpg"), Host.Folder("rescan-hidden"));
            // Runs one rescan and names each started task in start order: a scanner by its root
            // folder path, any other task by its type name.
            Func<IList<string>> rescan = () =>
            {
                using (var log = new Log())
                {
                    Manager.RescanChangedFolder();
                    Host.WaitIdle();
                    return log.Started.Select(task => task is FileScannerTask scan ? scan.RootFolder.LocalPath : task.GetType().Name).ToList();
                }
            };
            Host.InLibrary(mediaLibrary =>
            {
                // The second folder is hidden and asks for video only, while the first asks for
                // all three kinds.
                folders[1].IsHidden = true;
                SetKinds(mediaLibrary, folders[0].FolderPath, "picture", "video", "music");
                SetKinds(mediaLibrary, folders[1].FolderPath, "video");
            });

            // Only the hidden folder is rescanned, and no thumbnail extraction follows it; a
            // cleanup runs.
            Assert.Equal(new[] { folders[1].FolderPath, "CleanupTask" }, rescan());
            Host.InLibrary(mediaLibrary => SetKinds(mediaLibrary, folders[0].FolderPath, "picture"));
            // Narrowing the visible folder to picture rescans it, with extraction before cleanup.
            // A third call finds nothing changed and starts nothing.
            Assert.Equal(new[] { folders[0].FolderPath, "ThumbnailExtractionTask", "CleanupTask" }, rescan());
            Assert.Empty(rescan());
            Assert.Equal(new[] { "s.jpg" }, Host.Entries(folders[0].FolderPath));
        }

        [Fact]
        public void ResetThumbnailStateClearsTheMarksAndItsFlagOnceBothTasksComplete()
        {
            var folder = Host.Folder("reset", "r.jpg");
            Host.Index(true, folder);
            Host.WaitIdle();
            // Reads the single entry's thumbnail mark on the library thread.
            Func<bool> marked = () => Host.InLibrary(mediaLibrary => mediaLibrary.Entries.Single().HasThumbnail);
            Assert.True(marked());

            // The outer gate stops at thumbnail extraction. The inner gate stops at the license
            // task that runs first, and while it holds, the resume flag must already be true on
            // disk.
            using (var log = new Log())
            using (var gate = new Gate(task => task is ThumbnailExtractionTask))
            {
                using (var first = new Gate(task => task is LicenseHasChangedTask))
                {
                    Manager.ResetThumbnailState();
                    first.Wait();
                    Assert.True(ResumeFlagOnDisk());
                }

                // With extraction held, the reset has already cleared the mark, and the start
                // order is license task, reset, extraction.
                gate.Wait();
                Assert.False(marked());
                Assert.Equal(new[] { "+LicenseHasChangedTask", "+ResetThumbnailStateTask", "+ThumbnailExtractionTask" }, log.Events.Where(item => item.StartsWith("+")));
            }

            // After both tasks finish, extraction has set the mark again and the flag has been
            // cleared on disk.
            Host.WaitIdle();
            Assert.True(marked());
            Assert.False(ResumeFlagOnDisk());
        }

        [Fact]
        public void AnAbortedResetKeepsItsFlagAndIsResumed()
        {
            using (var gate = new Gate(task => task is LicenseHasChangedTask))
            {
                Manager.ResetThumbnailState();
                gate.Wait();
                // The reset task is aborted while the license task ahead of it is held, so the
                // reset never runs and its flag stays set.
                Manager.ActiveTasks.OfType<ResetThumbnailStateTask>().Single().Abort();
            }

            Host.WaitIdle();
            Assert.True(ResumeFlagOnDisk());

            using (var log = new Log())
            {
                // Resuming with the flag set starts the reset again, which clears the flag. A
                // later resume with the flag clear starts nothing.
                Manager.ResumeResetThumbnailState();
                Host.WaitIdle();
                Assert.Contains("+ResetThumbnailStateTask", log.Events);
            }

            Assert.False(ResumeFlagOnDisk());
            using (var log = new Log())
            {
                Manager.ResumeResetThumbnailState();
                Host.WaitIdle();
                Assert.Empty(log.Events);
            }
        }

        [Fact]
        public void MediaLibraryUpgradeMarksEachCompletedContentThenRaisesUpgraded()
        {
            // Listed in sorted order, because upgrade returns sorted contents and this array is
            // compared against it directly.
            var all = new[] { UpgradeContent.TnUpgrade, UpgradeContent.TagUpgrade, UpgradeContent.MimeType, UpgradeContent.TimeSource, UpgradeContent.GPSInfo };
            // Clears the record of completed contents, runs the batch, waits up to 15 s for
            // MediaLibraryUpgraded, and returns the recorded contents sorted.
            Func<UpgradeContent[], UpgradeContent[]> upgrade = contents =>
            {
                Host.InLibrary(mediaLibrary => mediaLibrary.UpgradedContents.Clear());
                using (var upgraded = new ManualResetEvent(false))
                {
                    EventHandler<EventArgs> onUpgraded = (sender, e) => upgraded.Set();
                    Manager.MediaLibraryUpgraded += onUpgraded;
                    Manager.MediaLibraryUpgrade(contents);
                    Assert.True(upgraded.WaitOne(15000));
                    Manager.MediaLibraryUpgraded -= onUpgraded;
                }

                return Host.InLibrary(mediaLibrary => mediaLibrary.UpgradedContents.OrderBy(content => content).ToArray());
            };

            Assert.Equal(all, upgrade(all));

            // Cancelled as each task starts, before the batch has queued them all.
            EventHandler<IndexingStateChangeEventArgs> cancel = (sender, e) => Manager.CancelMediaLibraryUpgrade();
            // Cancelling on the first task's start records no content as done.
            // MediaLibraryUpgraded must still be raised, or the wait inside upgrade times out.
            Manager.StateChanged += cancel;
            Assert.Empty(upgrade(new[] { UpgradeContent.TnUpgrade, UpgradeContent.MimeType }));
            Manager.StateChanged -= cancel;

            Host.WaitIdle();
            using (var log = new Log())
            {
                // A null or an empty list starts no task.
                Manager.MediaLibraryUpgrade(null);
                Manager.MediaLibraryUpgrade(new UpgradeContent[0]);
                Host.WaitIdle();
                Assert.Empty(log.Events);
            }
        }
    }
}
