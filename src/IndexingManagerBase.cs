/*
 * Base for indexing managers that run tasks on the library adapter's scheduler and report their
 * progress. StartTask lists a task as active, raises StateChanged, hooks its events and queues it.
 * Task_Completed later removes the task and raises StateChanged with the tasks that remain.
 * task_StateChanged relays running and finished states through TaskRunningStateChange.
 * MediaLibraryUpgrade starts a task for each requested kind and tracks them in a dictionary
 * guarded by upgradeLocker. The last task to finish raises MediaLibraryUpgraded. A change of
 * scanner settings triggers a new scan through StartScanning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nero.MediaLibrary;
using Nero.Framework.SmmBasics;
using Nero.Framework.MediaLibrary;
using Nero.FileScannerLib;
using NMDataServicesLib;
using Elnolin.Sdk.Helper;

namespace Elnolin.IndexingManager
{
    /// <summary>
    /// Carries the task just added or removed and a snapshot of the active tasks taken right after
    /// that change.
    /// </summary>
    public class IndexingStateChangeEventArgs : EventArgs
    {
        public IndexingStateChangeEventArgs(Task processedTask, System.Collections.ObjectModel.ReadOnlyCollection<Task> activeTasks)
        {
            this.ProcessedTask = processedTask;
            this.ActiveTasks = activeTasks;
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<Task> ActiveTasks { get; private set; }

        public Task ProcessedTask { get; private set; }
    }

    public abstract class IndexingManagerBase
    {
        #region Event declaration

        public event EventHandler<IndexingStateChangeEventArgs> StateChanged;

        public event EventHandler<EventArgs> MediaLibraryUpgraded;

        #endregion

        #region Fields

        /// <summary>
        /// Cached scanner settings, filled on first read of the property and replaced when the
        /// library reports a change.
        /// </summary>
        FileScannerSettings fileScannerSettings = null;

        /// <summary>
        /// Upgrade tasks of the current batch still running, keyed by content kind. It is null
        /// before any batch and shrinks as tasks finish; guarded by upgradeLocker.
        /// </summary>
        Dictionary<UpgradeContent, Task> upgradeContentDict = null;

        #endregion

        #region Constructors

        protected IndexingManagerBase()
        {
            // Subscribes to the shared local library, so each manager instance reacts to settings
            // changes through StartScanning.
            MediaLibraries.LocalLibrary.FileScannerSettingsChanged += libraryAdapter_FileScannerSettingsChanged;

            this.UseThumbnailStore = true;
        }

        #endregion

        #region Properties

        protected FileScannerSettings FileScannerSettings
        {
            get
            {
                if (fileScannerSettings == null)
                {
                    fileScannerSettings = MediaLibraries.LocalLibrary.FileScannerSettings;
                }

                return this.fileScannerSettings;
            }
        }

        #endregion

        #region Methods

        public void MediaLibraryUpgrade(IEnumerable<UpgradeContent> upgradeContent)
        {
            // A null or empty request starts nothing and leaves any earlier batch's dictionary as
            // it was.
            if (upgradeContent == null || !upgradeContent.Any())
            {
                return;
            }

            this.LibraryAdapter.BeginInvoke(delegate(MediaLibrary mediaLibrary)
            {
                Dictionary<UpgradeContent, Task> localDict = new Dictionary<UpgradeContent,Task>();

                // The batch is published and its tasks started under the lock, so a task that
                // completes at once waits for the whole batch before it is removed from it.
                lock (upgradeLocker)
                {
                    // Each request starts a fresh dictionary that replaces the one from any
                    // earlier batch.
                    upgradeContentDict = localDict;

                    if (upgradeContent.Contains(UpgradeContent.TnUpgrade))
                    {
                        ThumbnailUpgradeTask tnTask = new ThumbnailUpgradeTask(this.LibraryAdapter);
                        localDict.Add(UpgradeContent.TnUpgrade, tnTask);
                        tnTask.Completed += ThumbnailUpgradeTask_TaskFinished;
                        this.StartTask(tnTask);
                    }

                    if (upgradeContent.Contains(UpgradeContent.TagUpgrade))
                    {
                        // The tag rescan is started by the helper, not by StartTask, so it does
                        // not enter the active-task list or raise StateChanged here.
                        Task upgradeTask = FolderTagExtensions.StartTagParserTask(TagParserTaskType.RescanMediaLibrary);
                        upgradeTask.Completed += TagUpgradeTask_TaskFinished;
                        localDict.Add(UpgradeContent.TagUpgrade, upgradeTask);
                    }

                    if (upgradeContent.Contains(UpgradeContent.MimeType))
                    {
                        MimeTypeUpgradeTask mimeTypeUpgradeTask = new MimeTypeUpgradeTask(LibraryAdapter);
                        localDict.Add(UpgradeContent.MimeType, mimeTypeUpgradeTask);
                        mimeTypeUpgradeTask.Completed += MimeTypeUpgradeTask_TaskFinished;
                        StartTask(mimeTypeUpgradeTask);
                    }

                    if (upgradeContent.Contains(UpgradeContent.TimeSource))
                    {
                        TimeSourceUpdateTask timeSourceUpgradeTask = new TimeSourceUpdateTask(LibraryAdapter);
                        localDict.Add(UpgradeContent.TimeSource, timeSourceUpgradeTask);
                        timeSourceUpgradeTask.Completed += TimeSourceUpdateTask_TaskFinished;
                        StartTask(timeSourceUpgradeTask);
                    }
                    if (upgradeContent.Contains(UpgradeContent.GPSInfo))
                    {
                        GPSInfoUpgradeTask gpsInfoUpgradeTask = new GPSInfoUpgradeTask(LibraryAdapter);
                        localDict.Add(UpgradeContent.GPSInfo, gpsInfoUpgradeTask);
                        gpsInfoUpgradeTask.Completed += GPSInfoUpgradeTask_TaskFinished;
                        this.StartTask(gpsInfoUpgradeTask);
                    }
                }
            });
        }

        /// <summary>
        /// Tasks are aborted outside the lock on a copy, so the dictionary can shrink while tasks
        /// stop without disturbing this loop. With no pending batch, the copy is empty and nothing
        /// is aborted.
        /// </summary>
        public void CancelMediaLibraryUpgrade()
        {
            Dictionary<UpgradeContent, Task> localDict = new Dictionary<UpgradeContent, Task>();
            lock (upgradeLocker)
            {
                //if the upgradeContentDict is null, it means all upgrade tasks have finished.
                if (upgradeContentDict != null && upgradeContentDict.Any())
                {
                    localDict = new Dictionary<UpgradeContent, Task>(upgradeContentDict);
                }
            }

            foreach (KeyValuePair<UpgradeContent, Task> pair in localDict)
            {
                pair.Value.Abort();
            }
        }

        private void OnTaskFinishedCommon(UpgradeContent content, TaskCompletedEventArgs e)
        {
            // An aborted task still leaves the batch, but its content is not recorded as upgraded.
            if (!e.Task.IsAborted)
            {
                //Mark finished content
                this.LibraryAdapter.OnContentUpgraded(content);
            }

            bool isFinished;
            lock (upgradeLocker)
            {
                //if the upgradeContentDict is null, it means all upgrade tasks have finished.
                if (upgradeContentDict != null)
                {
                    upgradeContentDict.Remove(content);
                }

                // Checked under the same lock as the removal, so of two tasks finishing together
                // only the last sees an empty set and raises MediaLibraryUpgraded.
                isFinished = this.IsMediaLibraryUpgradeTasksFinished;
            }

            if (isFinished)
            {
                // Raised outside the lock, so handlers may call back into this manager without
                // holding upgradeLocker.
                OnMediaLibraryUpgraded();
            }
        }

        private void ThumbnailUpgradeTask_TaskFinished(object sender, TaskCompletedEventArgs e)
        {
            // Each handler unsubscribes itself first, so one task reaches OnTaskFinishedCommon at
            // most once through it.
            e.Task.Completed -= ThumbnailUpgradeTask_TaskFinished;
            OnTaskFinishedCommon(UpgradeContent.TnUpgrade, e);
        }

        private void TagUpgradeTask_TaskFinished(object sender, TaskCompletedEventArgs e)
        {
            e.Task.Completed -= TagUpgradeTask_TaskFinished;
            OnTaskFinishedCommon(UpgradeContent.TagUpgrade, e);
        }

        private void TimeSourceUpdateTask_TaskFinished(object sender, TaskCompletedEventArgs e)
        {
            e.Task.Completed -= TimeSourceUpdateTask_TaskFinished;
            OnTaskFinishedCommon(UpgradeContent.TimeSource, e);
        }


        private void MimeTypeUpgradeTask_TaskFinished(object sender, TaskCompletedEventArgs e)
        {
            e.Task.Completed -= MimeTypeUpgradeTask_TaskFinished;
            OnTaskFinishedCommon(UpgradeContent.MimeType, e);
        }

        private void GPSInfoUpgradeTask_TaskFinished(object sender, TaskCompletedEventArgs e)
        {
            e.Task.Completed -= GPSInfoUpgradeTask_TaskFinished;
            OnTaskFinishedCommon(UpgradeContent.GPSInfo, e);
        }

        /// <summary>
        /// True when no batch has started or every task of the latest batch has finished.
        /// </summary>
        protected bool IsMediaLibraryUpgradeTasksFinished
        {
            get
            {
                lock (upgradeLocker)
                {
                    //if the upgradeContentDict is null or it is empty, it means that all upgrade tasks have finished.
                    return upgradeContentDict == null || !upgradeContentDict.Any();
                }
            }
        }

        public void OnMediaLibraryUpgraded()
        {
            if (MediaLibraryUpgraded != null)
            {
                MediaLibraryUpgraded(this, EventArgs.Empty);
            }
        }

        public abstract void StartScanning();

        /// <summary>
        /// Called after a task has left the active list and StateChanged has been raised; the base
        /// does nothing.
        /// </summary>
        protected virtual void OnTaskCompleted(Task task)
        {
        }

        private void libraryAdapter_FileScannerSettingsChanged(object sender, EventArgs e)
        {
            // The sender must be a MediaLibrary. If it returns the cached settings object, nothing
            // happens; otherwise the cache is replaced and a new scan starts.
            MediaLibrary mediaLibrary = (MediaLibrary)sender;
            if (this.fileScannerSettings == mediaLibrary.FileScannerSettings)
            {
                return;
            }

            fileScannerSettings = mediaLibrary.FileScannerSettings;

            StartScanning();
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while tasks are added
        /// or removed.
        /// </summary>
        public IEnumerable<Task> ActiveTasks
        {
            get
            {
                lock (activeTasks)
                {
                    return new System.Collections.ObjectModel.ReadOnlyCollection<Task>(activeTasks.ToArray());
                }
            }
        }

        /// <summary>
        /// The task is listed and StateChanged raised before its handlers are attached and it is
        /// queued, so listeners see it active before it can complete.
        /// </summary>
        protected void StartTask(Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            System.Collections.ObjectModel.ReadOnlyCollection<Task> readOnlyTasks = null;

            lock (activeTasks)
            {
                activeTasks.Add(task);
                readOnlyTasks = new System.Collections.ObjectModel.ReadOnlyCollection<Task>(activeTasks.ToArray());
            }

            EventHandler<IndexingStateChangeEventArgs> stateChanged = StateChanged;
            if (stateChanged != null)
            {
                IndexingStateChangeEventArgs eventArgs = new IndexingStateChangeEventArgs(task, readOnlyTasks);
                stateChanged(this, eventArgs);
            }

            //Task_Completed 和 task_StateChanged 需要成对出现，否则线程等待的任务数会有不匹配
            task.Completed += Task_Completed;
            task.StateChanged += task_StateChanged;
            PowerManagementHelper.SetPowerManagementMode();
            this.LibraryAdapter.TaskScheduler.Add(task);
        }

        /// <summary>
        /// Only InProgress and Finished are relayed; other states are ignored. Each snapshot is
        /// taken under the list lock, and the event is raised outside it.
        /// </summary>
        void task_StateChanged(object sender, TaskStateChangedEventArgs e)
        {
            Task task = sender as Task;
            if (task == null)
            {
                return;
            }

            switch (e.TaskState)
            {
                case TaskSate.InProgress:
                    if (TaskRunningStateChange != null)
                    {
                        Task[] tasks = null;
                        lock (activeTasks)
                        {
                            tasks = activeTasks.ToArray();
                        }

                        TaskRunningStateChange(this, new TaskRunningStateChangeEventArgs(task, true,
                        new System.Collections.ObjectModel.ReadOnlyCollection<Task>(tasks)));
                    }
                    break;
                case TaskSate.Finished:
                    if (TaskRunningStateChange != null)
                    {
                        Task[] tasks = null;
                        lock (activeTasks)
                        {
                            tasks = activeTasks.ToArray();
                        }
                        TaskRunningStateChange(this, new TaskRunningStateChangeEventArgs(task, false,
                        new System.Collections.ObjectModel.ReadOnlyCollection<Task>(tasks)));

                    }
                    break;
            }
        }

        /// <summary>
        /// Tasks started through StartTask and not yet completed. The list is also the lock object
        /// for every access to it.
        /// </summary>
        readonly System.Collections.Generic.List<Task> activeTasks = new System.Collections.Generic.List<Task>();

        /// <summary>
        /// Guards upgradeContentDict and every check of whether the upgrade batch has finished.
        /// </summary>
        private object upgradeLocker = new object();

        /// <summary>
        /// Removes the task from the active list and raises StateChanged with the tasks left, then
        /// lets a subclass react through OnTaskCompleted.
        /// </summary>
        private void Task_Completed(object sender, TaskCompletedEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            Task task = e.Task;
            task.Completed -= Task_Completed;

            System.Collections.ObjectModel.ReadOnlyCollection<Task> readOnlyTasks = null;

            lock (activeTasks)
            {
                activeTasks.Remove(task);
                readOnlyTasks = new System.Collections.ObjectModel.ReadOnlyCollection<Task>(activeTasks.ToArray());
            }

            EventHandler<IndexingStateChangeEventArgs> stateChanged = StateChanged;
            if (stateChanged != null)
            {
                IndexingStateChangeEventArgs eventArgs = new IndexingStateChangeEventArgs(task, readOnlyTasks);
                stateChanged(this, eventArgs);
            }

            this.OnTaskCompleted(task);
        }

        public void StopScanning()
        {
            // Only scanning tasks are aborted, while the list lock is held; tasks of other kinds
            // keep running.
            lock (activeTasks)
            {
                foreach (Task task in activeTasks)
                {
                    if (task is ScanningTask)
                    {
                        task.Abort();
                    }
                }
            }
        }

        public void RemoveThumbnailExtractionTask()
        {
            // Only the first started thumbnail-extraction task is removed, and only from the
            // scheduler. The active list changes only when that task's Completed event arrives.
            Task activeTask = this.ActiveTasks.FirstOrDefault(task => (task.HasStarted && (task is ThumbnailExtractionTask)));
            if (activeTask != null)
            {
                this.LibraryAdapter.TaskScheduler.Remove(activeTask);
            }
        }

        public void RemovePlaceAnalyzeTask()
        {
            // Same as RemoveThumbnailExtractionTask, for the first started place-analysis task.
            Task activeTask = this.ActiveTasks.FirstOrDefault(task => (task.HasStarted && (task is PlaceAnalyzeTask)));
            if (activeTask != null)
            {
                this.LibraryAdapter.TaskScheduler.Remove(activeTask);
            }
        }

        /// <summary>
        /// Set to true by the constructor.
        /// </summary>
        public bool UseThumbnailStore { get; set; }

        /// <summary>
        /// 此事件事实上不太合理，只是Phone的MediaPlayer在没有打开的状态下使用，因此为了让界面知道视频可以进行转码，才加上此事件。
        /// </summary>
        public event EventHandler<TaskRunningStateChangeEventArgs> TaskRunningStateChange;
        
        #endregion

        /// <summary>
        /// Supplies the task scheduler, the BeginInvoke target and the content-upgrade
        /// notifications used above.
        /// </summary>
        protected abstract LibraryAdapter LibraryAdapter { get; }
    }

    /// <summary>
    /// 此事件事实上不太合理，只是Phone的MediaPlayer在没有打开的状态下使用，因此为了让界面知道视频可以进行转码，才加上此事件。
    /// </summary>
    public class TaskRunningStateChangeEventArgs : EventArgs
    {
        /// <summary>
        /// IsInProgress is true for the InProgress state and false for Finished; ActiveTasks is a
        /// snapshot taken when the event was raised.
        /// </summary>
        public TaskRunningStateChangeEventArgs(Task task, bool isInProgress, System.Collections.ObjectModel.ReadOnlyCollection<Task> activeTasks)
        {
            this.Task = task;
            this.IsInProgress = isInProgress;
            this.ActiveTasks = activeTasks;
        }

        public Task Task { get; set; }

        public bool IsInProgress { get; set; }

        public System.Collections.ObjectModel.ReadOnlyCollection<Task> ActiveTasks { get; private set; }
    }
}
