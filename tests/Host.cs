/*
 * Acts as the host for the manager tests. The static Host constructor chooses and empties a test
 * root, records trace lines, and builds the manager on its own thread, which then runs a
 * dispatcher loop. Helpers run code on the library thread, make folders, and wait until nothing is
 * left to do. LibraryTest resets the library before each test. Log records manager events while it
 * lives, and Gate blocks the scheduler at a chosen task until disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Nero.FileScannerLib;
using Nero.Framework.MediaLibrary.Extensions;
using Nero.Framework.MediaLibrary.FolderManagement;
using Nero.MediaLibrary;
using Xunit;

// The manager is a process-wide singleton: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elnolin.IndexingManager.Tests
{
    /// <summary>
    /// Plays the host for the tests: the dispatcher thread that the manager's file watcher raises its events on, a
    /// record of what is traced, test folders outside the temp path, and waits.
    /// </summary>
    public static class Host
    {
        public static readonly string Root;

        static Host()
        {
            string output = AppDomain.CurrentDomain.BaseDirectory;
            // When the build output lies inside the temp path, test folders go under the user
            // profile instead, since listing the temp path yields nothing. A root left by an
            // earlier run is deleted.
            Root = Path.Combine(output.IsInsideFolder(Path.GetTempPath()) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : output, "library-tests");
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }

            // Recorder collects every traced line for TraceCount, TracesSince and Log.Traces.
            Trace.Listeners.Add(new Recorder());
            using (var ready = new ManualResetEvent(false))
            {
                // The thread first touches Instance, so the manager is built on it, and then runs
                // a dispatcher loop that never returns. The constructor waits for that touch, and
                // IsBackground lets the process exit with the loop still running.
                new Thread(() =>
                {
                    MediaLibraryIndexingManager.Instance.ToString();
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true }.Start();
                ready.WaitOne();
            }
        }

        public static MediaLibraryIndexingManager Manager
        {
            get { return MediaLibraryIndexingManager.Instance; }
        }

        public static LibraryAdapter Library
        {
            get { return MediaLibraries.LocalLibrary; }
        }

        public static int TraceCount
        {
            get { lock (Recorder.Lines) return Recorder.Lines.Count; }
        }

        /// <summary>
        /// Runs read through Library.Invoke at Normal priority and returns the value the delegate
        /// stored in the captured local.
        /// </summary>
        public static T InLibrary<T>(Func<MediaLibrary, T> read)
        {
            T result = default(T);
            Library.Invoke(mediaLibrary => result = read(mediaLibrary), DispatcherPriority.Normal);
            return result;
        }

        public static void InLibrary(Action<MediaLibrary> action)
        {
            Library.Invoke(action, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Returns the lines recorded after the first count. Take count from TraceCount before
        /// acting to see only the lines that follow.
        /// </summary>
        public static IList<string> TracesSince(int count)
        {
            lock (Recorder.Lines) return Recorder.Lines.Skip(count).ToList();
        }

        /// <summary>
        /// A new folder holding the given files, each with its own name as content; "sub/x" makes the subfolder.
        /// </summary>
        public static string Folder(string name, params string[] files)
        {
            string folder = Path.Combine(Root, name);
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                // The file's parent is created first, so nested names such as "sub/deep/d.mp3"
                // work. An existing folder is reused and an existing file is overwritten.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), file);
            }

            return folder;
        }

        /// <summary>
        /// Adds the folders to the library's indexed folders and saves them, with or without notice.
        /// </summary>
        public static IndexedFolder[] Index(bool notify, params string[] folders)
        {
            return InLibrary(mediaLibrary =>
            {
                // Add returns the IndexedFolder for each path, in the order given. notify is
                // passed on to SaveChanges.
                var added = folders.Select(mediaLibrary.IndexedFolders.Add).ToArray();
                mediaLibrary.IndexedFolders.SaveChanges(notify);
                return added;
            });
        }

        /// <summary>
        /// The library's entries inside the folder, as paths relative to it.
        /// </summary>
        public static string[] Entries(string folder)
        {
            // Keeps entries inside folder and cuts off the folder and its separator. For folder
            // "/r/w" (length 4), "/r/w/new.jpg" becomes Substring(5) = "new.jpg". Results are
            // sorted ordinally.
            return InLibrary(mediaLibrary => mediaLibrary.Entries.Select(entry => entry.Uri.LocalPath).Where(path => path.IsInsideFolder(folder))
                .Select(path => path.Substring(folder.Length + 1)).OrderBy(path => path, StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Polls every 20 ms and fails the test once 15000 ms have passed with the condition still
        /// false.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 15000, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Waits until the library thread, the manager and the scheduler have nothing left to do.
        /// </summary>
        public static void WaitIdle()
        {
            // Each round drains the library thread with an empty call. It then queues a Probe and
            // blocks until the scheduler completes it, and drains the library thread again for
            // work posted meanwhile. Only after that does it check that the manager has no active
            // task, repeating until this holds or 15 s pass.
            WaitUntil(() =>
            {
                InLibrary(mediaLibrary => { });
                var probe = new Probe();
                using (var done = new ManualResetEvent(false))
                {
                    probe.Completed += (sender, e) => done.Set();
                    Library.TaskScheduler.Add(probe);
                    done.WaitOne();
                }

                InLibrary(mediaLibrary => { });
                return !Manager.ActiveTasks.Any();
            });
        }

        /// <summary>
        /// An empty task whose Completed event tells WaitIdle that the scheduler has reached it.
        /// </summary>
        private class Probe : Task
        {
            public Probe()
                : base(null)
            {
            }
        }

        /// <summary>
        /// Write is ignored, so only whole lines count, and trace events are kept by their message
        /// alone. Lines is static and every reader and writer locks it, since traces arrive from
        /// other threads.
        /// </summary>
        private class Recorder : TraceListener
        {
            public static readonly List<string> Lines = new List<string>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                lock (Lines) Lines.Add(message);
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
            {
                this.WriteLine(message);
            }
        }
    }

    /// <summary>
    /// Starts each test on an idle library that indexes no folder and holds no entry.
    /// </summary>
    public abstract class LibraryTest
    {
        protected LibraryTest()
        {
            // Order matters. Wait for idle, remove every indexed folder with notice, sleep and
            // wait again, and only then clear entries, configuration and kind rows, so the
            // previous test's work cannot refill them after the clear.
            Host.WaitIdle();
            // Reset to true before every test so one test's setting does not carry into the next.
            Host.Manager.UseThumbnailStore = true;
            Host.InLibrary(mediaLibrary =>
            {
                mediaLibrary.IndexedFolders.ToList().ForEach(mediaLibrary.IndexedFolders.Remove);
                mediaLibrary.IndexedFolders.SaveChanges(true);
            });

            // Lets the file watcher's last events, raised after its quiet period, come in.
            Thread.Sleep(500);
            Host.WaitIdle();
            Host.InLibrary(mediaLibrary =>
            {
                mediaLibrary.Entries.Clear();
                mediaLibrary.Entities.Configuration.Clear();
                mediaLibrary.Entities.FolderMediaKinds.Clear();
            });
        }

        protected static MediaLibraryIndexingManager Manager
        {
            get { return Host.Manager; }
        }
    }

    /// <summary>
    /// Records, while it lives, the tasks the manager starts ("+Name") and completes ("-Name"), ScanStarted, and the
    /// lines traced.
    /// </summary>
    public sealed class Log : IDisposable
    {
        private readonly List<string> events = new List<string>();
        private readonly List<Task> started = new List<Task>();
        /// <summary>
        /// The trace count when the log is made, so Traces shows only lines from its own lifetime.
        /// </summary>
        private readonly int traceStart = Host.TraceCount;

        public Log()
        {
            Host.Manager.StateChanged += this.OnStateChanged;
            Host.Manager.ScanStarted += this.OnScanStarted;
        }

        public IList<string> Events
        {
            get { lock (this.events) return this.events.ToList(); }
        }

        public IList<Task> Started
        {
            get { lock (this.events) return this.started.ToList(); }
        }

        public IList<string> Traces
        {
            get { return Host.TracesSince(this.traceStart); }
        }

        public void WaitFor(string item)
        {
            Host.WaitUntil(() => this.Events.Contains(item));
        }

        public IEnumerable<T> StartedOf<T>()
        {
            return this.Started.OfType<T>();
        }

        public void Dispose()
        {
            Host.Manager.StateChanged -= this.OnStateChanged;
            Host.Manager.ScanStarted -= this.OnScanStarted;
        }

        private void OnStateChanged(object sender, IndexingStateChangeEventArgs e)
        {
            // This lock also guards started, and both properties read under it.
            lock (this.events)
            {
                // A task that is in ActiveTasks when the event is raised counts as started: it
                // gives "+Name" and is added to Started. Otherwise it gives "-Name".
                bool isStart = e.ActiveTasks.Contains(e.ProcessedTask);
                this.events.Add((isStart ? "+" : "-") + e.ProcessedTask.GetType().Name);
                if (isStart)
                {
                    this.started.Add(e.ProcessedTask);
                }
            }
        }

        private void OnScanStarted(object sender, EventArgs e)
        {
            lock (this.events) this.events.Add("ScanStarted");
        }
    }

    /// <summary>
    /// Holds the scheduler when the first task that fits goes in progress, until disposed.
    /// </summary>
    public sealed class Gate : IDisposable
    {
        private readonly Func<Task, bool> fits;
        private readonly ManualResetEvent reached = new ManualResetEvent(false);
        private readonly ManualResetEvent open = new ManualResetEvent(false);
        private Task held;

        public Gate(Func<Task, bool> fits)
        {
            this.fits = fits;
            Host.Manager.TaskRunningStateChange += this.Hold;
        }

        public Task Wait()
        {
            // Fails the test if no fitting task goes in progress within 15000 ms, and otherwise
            // returns the held task.
            Assert.True(this.reached.WaitOne(15000), "no task reached the gate");
            return this.held;
        }

        public void Dispose()
        {
            // Unsubscribes before opening, so no task is held after the release.
            Host.Manager.TaskRunningStateChange -= this.Hold;
            this.open.Set();
        }

        /// <summary>
        /// Blocking this handler with open.WaitOne holds the thread that raises
        /// TaskRunningStateChange, which holds the scheduler. Only the first fitting task in
        /// progress is held; once held is set, later tasks pass.
        /// </summary>
        private void Hold(object sender, TaskRunningStateChangeEventArgs e)
        {
            if (e.IsInProgress && this.fits(e.Task) && this.held == null)
            {
                this.held = e.Task;
                this.reached.Set();
                this.open.WaitOne();
            }
        }
    }
}
