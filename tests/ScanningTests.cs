/*
 * Exercises the indexing manager's scanning lifecycle against a temporary host by creating folders
 * on disk, registering them as indexed, and then driving StartScanning, StopScanning,
 * RemoveScanning, settings changes and drive events on Manager. A Log records task start and
 * finish events and traces, and a Gate picks out a task by predicate so the test can act on it
 * while it runs. Each Log or Gate sits in a using block, so it only sees that phase of the test.
 * Host.WaitIdle or WaitUntil separates acting from asserting on entries and library state. Checks
 * that nothing happened pair a fixed sleep with an empty InLibrary call before asserting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using KwikFileWatcherServiceLib;
using Nero.FileScannerLib;
using Nero.Framework.MediaLibrary;
using Nero.MediaLibrary;
using Nero.MediaLibrary.FileSystemWatcher;
using Xunit;

namespace Elnolin.IndexingManager.Tests
{
    public class ScanningTests : LibraryTest
    {
        [Fact]
        public void StartScanningScansExistingFoldersKeepsOfflineOnesAndQueuesTheStartupTasks()
        {
            // The later assertion expects only a.jpg, b.mp3 and sub/c.png, so notes.txt and the
            // dot-prefixed .hidden.jpg are the files that must be skipped.
            var present = Host.Folder("scan", "a.jpg", "b.mp3", "notes.txt", ".hidden.jpg", "sub/c.png");
            // This folder is never created, so after the scan it must drop out of the indexed
            // folders while offline stays.
            var missing = Path.Combine(Host.Root, "scan-missing");
            // This folder sits under a drive registered below, which is how it stays indexed
            // although it does not exist on disk.
            var offline = Path.Combine(Host.Root, "scan-drive", "photos");
            // Kept in a local so the second phase can change Value to true on the same row.
            var upgradeRow = new ConfigurationEntry { Key = "LibraryUpgrade.UserTagUpgraded.Bool", Value = "false" };
            Host.InLibrary(mediaLibrary =>
            {
                mediaLibrary.Drives.Add(new Drive(Path.Combine(Host.Root, "scan-drive")));
                mediaLibrary.Entities.Configuration.Add(upgradeRow);
            });
            Host.Index(false, present, missing, offline);

            using (var log = new Log())
            {
                Manager.StartScanning();
                log.WaitFor("ScanStarted");
                // Entries starting with "-" are finish events; they are dropped so only the start
                // order is compared: scanner, thumbnail extraction, cleanup, then ScanStarted.
                Assert.Equal(new[] { "+FileScannerTask", "+ThumbnailExtractionTask", "+CleanupTask", "ScanStarted" }, log.Events.Where(item => !item.StartsWith("-")));
                // A single scanner starts, for the present folder only; the missing and offline
                // folders get none.
                Assert.Equal(present, log.StartedOf<FileScannerTask>().Single().RootFolder.LocalPath);
                Assert.Contains("tag parser task queued: Default", log.Traces);
                Assert.Contains("tag parser task queued: Last", log.Traces);
            }

            Host.WaitIdle();
            Assert.Equal(new[] { "a.jpg", "b.mp3", "sub/c.png" }, Host.Entries(present));
            Assert.True(Host.InLibrary(mediaLibrary => mediaLibrary.Entries.All(entry => entry.HasThumbnail)));
            // Only the existing folder and the one on the known drive remain indexed, in that
            // order.
            Assert.Equal(new[] { present, offline }, Host.InLibrary(mediaLibrary => mediaLibrary.IndexedFolders.Select(folder => folder.FolderPath).ToArray()));
            Assert.Contains(present, AggregatingFileSystemWatcher.WatchedFolders);

            // The extra parser pass only follows a "false" row; only the first call ever synchronizes.
            upgradeRow.Value = "true";
            using (var log = new Log())
            {
                Manager.StartScanning();
                log.WaitFor("ScanStarted");
                Assert.DoesNotContain("tag parser task queued: Last", log.Traces);
            }

            Assert.Equal(1, Host.Library.SynchronizeCount);
        }

        [Fact]
        public void StartScanningBeforeTheDriveStateIsKnownWaitsForIt()
        {
            // While IsDriveStateUpdated is false, StartScanning must hold back;
            // BeginUpdateDriveState is what lets ScanStarted through.
            Host.InLibrary(mediaLibrary => mediaLibrary.IsDriveStateUpdated = false);
            using (var log = new Log())
            {
                Manager.StartScanning();
                // The 300 ms sleep plus the empty InLibrary call give the manager time to act
                // before the absence of ScanStarted is asserted.
                Thread.Sleep(300);
                Host.InLibrary(mediaLibrary => { });
                Assert.DoesNotContain("ScanStarted", log.Events);

                Host.Library.BeginUpdateDriveState();
                log.WaitFor("ScanStarted");
            }
        }

        [Fact]
        public void ANewScannerSettingsInstanceRestartsScanningButTheSameOneDoesNot()
        {
            // The same instance is assigned twice: the first assignment starts a scan, the second
            // must raise no events at all.
            var settings = new FileScannerSettings();
            using (var log = new Log())
            {
                Host.InLibrary(mediaLibrary => mediaLibrary.FileScannerSettings = settings);
                log.WaitFor("ScanStarted");
            }

            Host.WaitIdle();
            using (var log = new Log())
            {
                Host.InLibrary(mediaLibrary => mediaLibrary.FileScannerSettings = settings);
                Thread.Sleep(300);
                Host.InLibrary(mediaLibrary => { });
                Assert.Empty(log.Events);
            }
        }

        [Fact]
        public void StopScanningAbortsOnlyScannersAndRemoveScanningTakesOffEveryTask()
        {
            // Two hundred files give the scanner work that is still left when it is stopped.
            var big = Host.Folder("big", Enumerable.Range(0, 200).Select(number => number + ".jpg").ToArray());
            Host.Index(false, big);

            using (var log = new Log())
            using (var gate = new Gate(task => task is FileScannerTask))
            {
                Manager.StartScanning();
                var scanner = gate.Wait();
                log.WaitFor("ScanStarted");
                // StopScanning must abort the scanner alone; CleanupTask stays active and every
                // other task stays unaborted.
                Manager.StopScanning();
                Assert.True(scanner.IsAborted);
                Assert.Contains(Manager.ActiveTasks, task => task is CleanupTask);
                Assert.All(Manager.ActiveTasks.Where(task => task != scanner), task => Assert.False(task.IsAborted));
            }

            Host.WaitIdle();
            // No entries were added, so the aborted scanner stored none of its files.
            Assert.Empty(Host.Entries(big));

            using (var log = new Log())
            using (var gate = new Gate(task => task is FileScannerTask))
            {
                Manager.StartScanning();
                gate.Wait();
                log.WaitFor("ScanStarted");
                // Unlike StopScanning, RemoveScanning aborts every active task.
                Manager.RemoveScanning();
                Assert.All(Manager.ActiveTasks, task => Assert.True(task.IsAborted));
            }

            Host.WaitUntil(() => !Manager.ActiveTasks.Any());
            // Only an upper bound is asserted: fewer than 200 entries shows the scan was cut
            // short.
            Assert.True(Host.Entries(big).Length < 200);
        }

        [Fact]
        public void TaskEventsCarryTheTaskAndASnapshotOfTheActiveTasks()
        {
            Host.Index(false, Host.Folder("tracked", "a.jpg"));
            var snapshots = new System.Collections.Generic.List<IndexingStateChangeEventArgs>();
            var running = new System.Collections.Generic.List<string>();
            // Both handlers lock their lists because the events may be raised from task threads.
            EventHandler<IndexingStateChangeEventArgs> onState = (sender, e) => { lock (snapshots) snapshots.Add(e); };
            EventHandler<TaskRunningStateChangeEventArgs> onRunning = (sender, e) => { lock (running) running.Add((e.IsInProgress ? "+" : "-") + e.Task.GetType().Name); };
            Manager.StateChanged += onState;
            Manager.TaskRunningStateChange += onRunning;
            Manager.StartScanning();
            Host.WaitIdle();
            Manager.StateChanged -= onState;
            Manager.TaskRunningStateChange -= onRunning;

            // The first event that carries a scanner fixes the instance. Exactly two events must
            // follow for it: in the first it is still among ActiveTasks (start), in the second it
            // has been removed (finish).
            var scanner = snapshots.First(e => e.ProcessedTask is FileScannerTask).ProcessedTask;
            var events = snapshots.Where(e => e.ProcessedTask == scanner).ToList();
            Assert.Equal(2, events.Count);
            Assert.Contains(scanner, events[0].ActiveTasks);
            Assert.DoesNotContain(scanner, events[1].ActiveTasks);
            Assert.Equal(new[] { "+FileScannerTask", "-FileScannerTask" }, running.Where(item => item.EndsWith("FileScannerTask")));
            Assert.Equal(new[] { "+CleanupTask", "-CleanupTask" }, running.Where(item => item.EndsWith("CleanupTask")));
            Assert.Empty(Manager.ActiveTasks);
        }

        [Fact]
        public void RemoveThumbnailExtractionTaskTakesOffTheStartedOneAndWithoutTheStoreNoneIsQueued()
        {
            var folder = Host.Folder("thumbs", "a.jpg");
            Host.Index(false, folder);
            // The gate picks out the extraction task, so RemoveThumbnailExtractionTask meets a
            // task that has already started.
            using (var gate = new Gate(task => task is ThumbnailExtractionTask))
            {
                Manager.StartScanning();
                var extraction = gate.Wait();
                Manager.RemoveThumbnailExtractionTask();
                Assert.True(extraction.IsAborted);
            }

            Host.WaitIdle();
            // With the store off, no thumbnail extraction may start on any path: a new scan, a
            // newly indexed folder, or a file change handled by UpdateFilesTask.
            Manager.UseThumbnailStore = false;
            using (var log = new Log())
            {
                Manager.StartScanning();
                Host.Index(true, Host.Folder("thumbs-new", "n.jpg"));
                Host.WaitIdle();
                File.WriteAllText(Path.Combine(folder, "b.jpg"), "b");
                // Waiting for UpdateFilesTask shows that the change to b.jpg was handled before
                // the thumbnail assertion runs.
                Host.WaitUntil(() => log.Started.Any(task => task is UpdateFilesTask));
                Host.WaitIdle();
                Assert.DoesNotContain(log.Started, task => task is ThumbnailExtractionTask);
            }
        }

        [Fact]
        public void DrivesThatConnectAfterAWatcherErrorAreScanned()
        {
            // Both folders become drives, but only usb holds an indexed folder, so only usb should
            // get a scanner.
            var usbRoot = Host.Folder("usb");
            var photos = Host.Folder("usb/photos", "p.jpg");
            var bareRoot = Host.Folder("usb-bare");
            Drive usb = null, bare = null;
            Host.InLibrary(mediaLibrary =>
            {
                mediaLibrary.Drives.Add(usb = new Drive(usbRoot));
                mediaLibrary.Drives.Add(bare = new Drive(bareRoot));
            });
            Host.Index(false, photos);

            using (var log = new Log())
            {
                // After the watcher error both drives must end up connected. That yields one
                // scanner rooted at photos and bound to usb, plus one thumbnail task.
                AggregatingFileSystemWatcher.RaiseWatcherError();
                Host.WaitUntil(() => usb.IsConnected && bare.IsConnected);
                Host.WaitIdle();
                var scanner = log.StartedOf<FileScannerTask>().Single();
                Assert.Equal(photos, scanner.RootFolder.LocalPath);
                Assert.Same(usb, scanner.Drive);
                Assert.Single(log.StartedOf<ThumbnailExtractionTask>());
                Assert.Equal(new[] { "p.jpg" }, Host.Entries(photos));

                // A device change with no drive changing state must start nothing new, so Started
                // still holds just those two tasks.
                Host.Library.OnDeviceChanged(null);
                Host.InLibrary(mediaLibrary => { });
                Assert.Equal(2, log.Started.Count);
            }
        }
    }
}
