/*
 * Turns local media library events and file system changes into queued library tasks: folder
 * scans, thumbnail extraction, cleanup, tag parsing, place analysis, deletes and renames. One
 * instance is built by the static constructor. It wires an aggregating file watcher and the local
 * library's folder, device and file events to handlers. Most work is posted with
 * LibraryAdapter.BeginInvoke and decided later on the library thread. Shared state is a once-only
 * synchronization counter, a counter of outstanding thumbnail-reset tasks, and a persisted setting
 * that lets an interrupted thumbnail reset run again on a later start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using KwikFileWatcherServiceLib;
using Nero.FileScannerLib;
using Nero.Framework.GlobalMetadataProvider;
using Nero.Framework.MediaLibrary;
using Nero.Framework.MediaLibrary.Extensions;
using Nero.Framework.MediaLibrary.Helper;
using Nero.Framework.MediaLibrary.FolderManagement;
using Nero.Framework.SmmBasics;
using Nero.Library;
using Nero.MediaLibrary;
using Elnolin.IndexingManager.Properties;
using Elnolin.Sdk;
using CommonSettings = Elnolin.Sdk.Properties.CommonSettings;
using MediaKind = Nero.Framework.SmmContracts.MediaLibrary.MediaKind;

namespace Elnolin.IndexingManager
{
	/// <summary>
	/// A manager that schedules tasks for the local media library.
	/// </summary>
	/// <remarks>
	/// It is necessary that only one indexing manager ever exists because we respond to changes that otherwise would try
	/// to update a file in multiple media libraries.
	/// </remarks>
	public class MediaLibraryIndexingManager : IndexingManagerBase, INotifyPropertyChanged
	{
		#region events

		/// <summary>
		/// Raised at the end of StartScanningInternal, after the startup tasks have been queued, on
		/// the thread that ran that method.
		/// </summary>
		public event EventHandler<EventArgs> ScanStarted;

		/// <summary>
		/// Starts with a no-op handler, so it can be invoked without a null check.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = ( s, e ) => { };

		#endregion events

		#region constructors

		/// <summary>
		/// Runs once, the first time the type is touched, so the instance is created then and
		/// Instance always returns it.
		/// </summary>
		static MediaLibraryIndexingManager()
		{
			instance = new MediaLibraryIndexingManager();
			Nero.Library.Diagnostics.Trace.SetMark( typeof( MediaLibraryIndexingManager ).FullName + " (.cctor)" );
		}

		/// <summary>
		/// Protected, so only this class and subclasses can create instances; the static
		/// constructor makes the instance behind Instance.
		/// </summary>
		protected MediaLibraryIndexingManager()
		{
			Nero.Library.Diagnostics.Trace.SetMark( this.GetType().FullName + " (.ctor)" );

			// The watcher is bound to the dispatcher of whichever thread first touched this type,
			// because it runs inside the static constructor.
			this.fileSystemWatcher = new Nero.MediaLibrary.FileSystemWatcher.AggregatingFileSystemWatcher( Dispatcher.CurrentDispatcher );
			this.fileSystemWatcher.ItemsChanged += this.fileWatcher_ItemsChanged;
			this.fileSystemWatcher.DrivesDisconnected += this.fileWatcher_DrivesDisconnected;
			// Only used when indexed folders are added or removed, and each of those calls is
			// wrapped in its own try/catch.
			this.ntfsWatcher = new KwikFSWatcherClass();

			// These subscriptions last as long as the instance, so library events reach it from
			// construction on.
			MediaLibraries.LocalLibrary.IndexedFoldersChanged += this.libraryAdapter_IndexedFoldersChanged;
			MediaLibraries.LocalLibrary.DeviceChanged += this.libraryAdapter_DeviceChanged;
			MediaLibraries.LocalLibrary.FilesChanged += this.LibraryAdapter_FilesChanged;
		}

		#endregion constructors

		#region properties

		public static MediaLibraryIndexingManager Instance
		{
			get
			{
				return instance;
			}
		}

		/// <summary>
		/// Every task this class creates is scheduled against the local library returned here.
		/// </summary>
		protected override LibraryAdapter LibraryAdapter
		{
			get
			{
				return MediaLibraries.LocalLibrary;
			}
		}

		#endregion properties

		#region methods

		/// <summary>
		/// The first call also starts a one-time SMM synchronization. Every call then stops
		/// scanning and queues a fresh start on the library thread, so the method returns before
		/// any task exists.
		/// </summary>
		public override void StartScanning()
		{
			// Increment returns 1 only once, even when calls overlap, and the counter is never
			// decremented here, so the synchronization runs once for the instance's lifetime.
			if( Interlocked.Increment( ref this.synchronizeWithSmm ) == 1 )
			{
				Stopwatch stopwatch = Stopwatch.StartNew();

				this.LibraryAdapter.SmmSynchronize(
					( sender, e ) =>
					{
						stopwatch.Stop();
					} );
			}

			// StopScanning runs right away on the caller's thread, while the new start is only
			// queued and runs later.
			this.StopScanning();

			this.LibraryAdapter.BeginInvoke( ( MediaLibrary mediaLibrary ) =>
				{
					if( mediaLibrary.IsDriveStateUpdated )
					{
						this.StartScanningInternal( mediaLibrary );
					}
					else
					{
						// Drive connection state is not yet known, so the scan is deferred until
						// DriveStateUpdated fires and then queued on the library thread, once.
						EventHandler<EventArgs> driveStateUpdated = null;
						driveStateUpdated = ( sender, e ) =>
							{
								// The handler unsubscribes itself before queuing the start, so
								// later DriveStateUpdated events cannot start more scans;
								// declaring it null first lets the lambda refer to itself.
								this.LibraryAdapter.DriveStateUpdated -= driveStateUpdated;
								this.LibraryAdapter.BeginInvoke( this.StartScanningInternal );
							};
						this.LibraryAdapter.DriveStateUpdated += driveStateUpdated;
					}
				} );
		}

		/// <summary>
		/// Removes each task listed in ActiveTasks from the scheduler, whatever its type.
		/// </summary>
		public void RemoveScanning()
		{
			foreach( var task in ActiveTasks )
			{
				LibraryAdapter.TaskScheduler.Remove( task );
			}
		}

		/// <summary>
		/// Handles each indexed folder in one of three ways. Folders on a missing or disconnected
		/// drive are skipped. Existing paths are watched and scanned. A missing path on a ready
		/// drive marks the folder for removal. Example: D:\Photos present, E:\Old gone with E:
		/// ready, F:\X with F: not ready gives one scan, one removal, and F:\X left alone.
		/// </summary>
		private void StartScanningInternal( MediaLibrary mediaLibrary )
		{
			IndexedFolderCollection folders = mediaLibrary.IndexedFolders;

			var fileScannerSettings = FileScannerSettings;
			// Returns before any watcher or task change, so ScanStarted is not raised in this
			// case.
			if( fileScannerSettings == null )
			{
				Trace.TraceInformation( "skipping start of library scan as the file scanner settings are null, assuming app shutdown" );
				return;
			}

			List<IndexedFolder> indexedFolders = new List<IndexedFolder>();
			foreach( var folder in folders )
			{
				if( folder.Drive == null || !folder.Drive.IsConnected )
				{
					continue;
				}

				if( Directory.Exists( folder.FolderPath ) )
				{
					this.fileSystemWatcher.AddFolder( folder.FolderPath );
					this.StartTask( new FileScannerTask( this.LibraryAdapter, folder.Drive, new Uri( folder.FolderPath ), LocalFileSystem.Instance, fileScannerSettings ) );
				}
				else if( FileOperations.IsDriveReady( folder.Drive.DriveName ) )
				{
					indexedFolders.Add( folder );
				}
			}

			if( indexedFolders.Any() )
			{
				// The folder list changes only when no database mutex exists or this process owns
				// it; otherwise missing folders stay listed.
				if( DatabaseOwnerMutex.Instance == null || DatabaseOwnerMutex.Instance.IsOwner )
				{
					indexedFolders.ForEach( folder => mediaLibrary.IndexedFolders.Remove( folder ) );
					// Saving is queued as a separate library-thread call, so it runs after this
					// method has finished.
					this.LibraryAdapter.BeginInvoke( ( MediaLibrary mediaLib ) => mediaLib.IndexedFolders.SaveChanges( false ) );
				}
			}

			// With zero indexed folders, only cleanup, tag parsing and place analysis are started.
			if( folders.Count != 0 )
			{
				this.LibraryAdapter.SmmThumbnailUpgrade( SmmComponents.GlobalThumbnailProvider );
				if( this.UseThumbnailStore )
				{
					this.StartTask( new ThumbnailExtractionTask( this.LibraryAdapter, LocalFileSystem.Instance, CommonSettings.Instance.LibraryChunkSize, CommonSettings.Instance.IsMulticoreSupport ) );
				}
			}

			this.StartTask( new CleanupTask( this.LibraryAdapter, LocalFileSystem.Instance ) );
			FolderTagExtensions.StartTagParserTask( TagParserTaskType.Default );
			// The value is compared as text. Only an existing entry equal to exactly "false" adds
			// the extra Last tag-parser pass; a missing entry adds nothing.
			var upgradePhase = mediaLibrary.Entities.Configuration.Where( item => item.Key == "LibraryUpgrade.UserTagUpgraded.Bool" ).FirstOrDefault();

			if( upgradePhase != null && upgradePhase.Value == "false" )
			{
				FolderTagExtensions.StartTagParserTask(TagParserTaskType.Last);
			}
		
			this.StartPlaceAnalyzeTask();

			this.OnScanStarted();
		}

		private void OnScanStarted()
		{
			// Copying to a local keeps a concurrent unsubscribe from emptying the handler between
			// the check and the call.
			var handler = this.ScanStarted;
			if( handler != null )
			{
				handler( this, EventArgs.Empty );
			}
		}

		/// <summary>
		/// Aborts scanner tasks on the same drive whose root folder IsInsideFolder places within
		/// this folder's path. Watching is removed only while the drive is connected.
		/// </summary>
		private void StopIndexing( IndexedFolder folder )
		{
			foreach( var task in ActiveTasks.OfType<FileScannerTask>().Where( task => task.Drive == folder.Drive ).Where( task => task.RootFolder.LocalPath.IsInsideFolder( folder.FolderPath ) ) )
			{
				task.Abort();
			}

			if( folder.Drive.IsConnected )
			{
				this.fileSystemWatcher.RemoveFolder( folder.FolderPath );
			}
		}

		[SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
		private void libraryAdapter_IndexedFoldersChanged( object sender, IndexedFoldersChangedEventArgs e )
		{
			var mediaLibrary = e.MediaLibrary;

			foreach( var supersededFolder in e.Result.SupersededFolders )
			{
				this.StopIndexing( supersededFolder );
			}

			foreach( var removedFolder in e.Result.RemovedFolders )
			{
				this.StopIndexing( removedFolder );

				if( this.ntfsWatcher != null )
				{
					try
					{
						this.ntfsWatcher.RemoveWatchedFolder( removedFolder.FolderPath );
					}
					catch( Exception ex )
					{
						MHStackTrace.Instance.Trace( ex );
					}
				}

				this.sharedMediaManagementReporting.ReportDeletedFolder( removedFolder );
			}

			// Place analysis is restarted once per event, however many folders were removed.
			if( e.Result.RemovedFolders.Any() )
			{
				this.CancelPlaceAnalyze();
			}

			foreach( var newFolder in e.Result.NewFolders )
			{
				this.fileSystemWatcher.AddFolder( newFolder.FolderPath );

				if( this.ntfsWatcher != null )
				{
					try
					{
						this.ntfsWatcher.AddWatchedFolder( newFolder.FolderPath );
					}
					catch( Exception ex )
					{
						MHStackTrace.Instance.Trace( ex );
					}
				}

				this.sharedMediaManagementReporting.ReportNewFolder( newFolder );
				FolderTagExtensions.CheckAffectedFolderTag(newFolder.Drive, new Uri(newFolder.FolderPath));
				this.StartTask( new FileScannerTask( this.LibraryAdapter, newFolder.Drive, new Uri( newFolder.FolderPath ), LocalFileSystem.Instance, mediaLibrary.FileScannerSettings ) );
			}

			foreach( var changedFolder in e.Result.ChangedFolders )
			{
				this.StartTask( new FileScannerTask( this.LibraryAdapter, changedFolder.Drive, new Uri( changedFolder.FolderPath ), LocalFileSystem.Instance, mediaLibrary.FileScannerSettings ) );
			}

			if( this.UseThumbnailStore )
			{
				// One extraction task per distinct drive: three new folders on two drives give two
				// tasks.
				foreach( var drive in e.Result.NewFolders.Select( folder => folder.Drive ).Distinct() )
				{
					this.StartTask( new ThumbnailExtractionTask( this.LibraryAdapter, LocalFileSystem.Instance, drive, CommonSettings.Instance.LibraryChunkSize, CommonSettings.Instance.IsMulticoreSupport ) );
				}

				// Hidden or disconnected changed folders get no extraction task, while new folders
				// are not filtered this way.
				foreach( var drive in e.Result.ChangedFolders.Where( folder => !folder.IsHidden && folder.IsConnected ).Select( folder => folder.Drive ).Distinct() )
				{
					this.StartTask( new ThumbnailExtractionTask( this.LibraryAdapter, LocalFileSystem.Instance, drive, CommonSettings.Instance.LibraryChunkSize, CommonSettings.Instance.IsMulticoreSupport ) );
				}
			}

			this.StartTask( new CleanupTask( this.LibraryAdapter, LocalFileSystem.Instance ) );


			if( e.Result.NewFolders.Any() || e.Result.ChangedFolders.Any() )
			{
				this.StartPlaceAnalyzeTask();
			}
		}

		/// <summary>
		/// Only connections are handled here; a null argument or a disconnect does nothing.
		/// </summary>
		private void libraryAdapter_DeviceChanged( object sender, MediaLibraryDeviceChangedEventArgs e )
		{
			if( e == null )
			{
				return;
			}

			if( e.Drive.IsConnected )
			{
				this.LibraryAdapter.BeginInvoke( ( MediaLibrary mediaLibrary ) =>
					{
						// ToArray snapshots the folders on the connected drive before tasks are
						// queued for them.
						var folders = mediaLibrary.IndexedFolders.Where( folder => folder.Drive == e.Drive ).ToArray();

						foreach( var folder in folders )
						{
							this.StartTask( new FileScannerTask( this.LibraryAdapter, folder.Drive, new Uri( folder.FolderPath ), LocalFileSystem.Instance, mediaLibrary.FileScannerSettings ) );
						}

						// Without any folder on the drive, only place analysis is started.
						if( this.UseThumbnailStore && folders.Any() )
						{
							this.StartTask( new ThumbnailExtractionTask( this.LibraryAdapter, LocalFileSystem.Instance, e.Drive, CommonSettings.Instance.LibraryChunkSize, CommonSettings.Instance.IsMulticoreSupport ) );
						}

						this.StartPlaceAnalyzeTask();
					} );
			}
		}

		/// <summary>
		/// Ignored until the library upgrade tasks have finished. After that, place analysis
		/// restarts only when some modified item lists Latitude or Longitude among its changed
		/// properties.
		/// </summary>
		private void LibraryAdapter_FilesChanged( object sender, MediaLibraryFilesChangedEventArgs e )
		{
			if( !this.IsMediaLibraryUpgradeTasksFinished )
			{
				return;
			}
			if( e.Modified.Any( item => item.ChangedProperties.Contains( "Latitude" ) || item.ChangedProperties.Contains( "Longitude" ) ) )
			{
				this.StartPlaceAnalyzeTask();
			}
		}

		private void fileWatcher_DrivesDisconnected( object source, EventArgs e )
		{
			// A drive disconnect reported by the watcher triggers a network-drive refresh in the
			// library.
			this.LibraryAdapter.BeginUpdateNetworkDrives();
		}

		/// <summary>
		/// Batches events on the library thread: first by the drive part of each item's source
		/// path, then by change type, and each batch becomes one task. Example: three creates and
		/// one delete on C: give one UpdateFilesTask and one DeleteEntriesTask.
		/// </summary>
		private void fileWatcher_ItemsChanged( object source, Nero.MediaLibrary.FileSystemWatcher.AggregatedFileSystemEventArgs e )
		{
			this.LibraryAdapter.BeginInvoke( ( MediaLibrary mediaLibrary ) =>
				{
					LocalFileSystem fileSystem = LocalFileSystem.Instance;
					foreach( var group in from item in e.FileSystemEventArgs
										  group item by LibraryPathHelper.GetLocalDriveNamePart( item.GetPathToSource() ) )
					{
						Drive drive = mediaLibrary.FindConnectedDrive( group.Key );

						// Events for a drive the library does not report as connected are dropped.
						if( drive != null )
						{
							foreach( var groupByChanges in group.GroupBy( item => item.ChangeType ) )
							{
								switch( groupByChanges.Key )
								{
									case WatcherChangeTypes.Created:
									case WatcherChangeTypes.Changed:
										{
											this.StartTask( new UpdateFilesTask( this.LibraryAdapter, fileSystem, drive, groupByChanges.Select( item => new FileUpdateInfo( drive, new Uri( item.FullPath ) ) ), mediaLibrary.FileScannerSettings ) );
											if( this.UseThumbnailStore )
											{
												this.StartTask( new ThumbnailExtractionTask( this.LibraryAdapter, LocalFileSystem.Instance, drive, CommonSettings.Instance.LibraryChunkSize, CommonSettings.Instance.IsMulticoreSupport ) );
											}

											FolderTagExtensions.StartTagParserTask( TagParserTaskType.Default );
											this.StartPlaceAnalyzeTask();

											break;
										}
									case WatcherChangeTypes.Deleted:
										{
											this.StartTask( new DeleteEntriesTask( this.LibraryAdapter, fileSystem, drive, groupByChanges.Select( item => new FileUpdateInfo( drive, new Uri( item.FullPath ) ) ) ) );
											this.CancelPlaceAnalyze();
											break;
										}
									case WatcherChangeTypes.Renamed:
										{
											// Each entry carries the new path and, from
											// GetPathToSource, the old path; renames are reported
											// before the rename task is queued.
											var files = groupByChanges.Select( item => new FileUpdateInfo( drive, new Uri( item.FullPath ), new Uri( item.GetPathToSource() ) ) );

											SmmUpdateReporting.ReportRenamedItems( files );

											this.StartTask( new RenameEntriesTask( this.LibraryAdapter, fileSystem, drive, files ) );
											FolderTagExtensions.StartTagParserTask( TagParserTaskType.Default );
											break;
										}
									// This combined value is explicitly ignored, and any other
									// change type also starts nothing.
									case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
										{
											break;
										}
								}
							}
						}
					}
				} );
		}

		/// <summary>
		/// Updates the scanned media kinds of each folder. When any folder changed, the library is
		/// saved first, then only those folders are rescanned and refreshed. When none changed,
		/// nothing is saved or started.
		/// </summary>
		public void RescanChangedFolder()
		{
			if( this.LibraryAdapter != null )
			{
				this.LibraryAdapter.BeginInvoke( ( MediaLibrary mediaLibrary ) =>
					{
						IList<IndexedFolder> changedFolders = this.ChangedFolders( mediaLibrary );

						if( changedFolders.Any() )
						{
							mediaLibrary.Save( true );

							foreach( var changedFolder in changedFolders )
							{
								this.StartTask( new FileScannerTask( this.LibraryAdapter, changedFolder.Drive, new Uri( changedFolder.FolderPath ), LocalFileSystem.Instance, mediaLibrary.FileScannerSettings ) );
							}

							if( this.UseThumbnailStore )
							{
								foreach( var drive in changedFolders.Where( folder => !folder.IsHidden && folder.IsConnected ).Select( folder => folder.Drive ).Distinct() )
								{
									this.StartTask( new ThumbnailExtractionTask( this.LibraryAdapter, LocalFileSystem.Instance, drive, CommonSettings.Instance.LibraryChunkSize, CommonSettings.Instance.IsMulticoreSupport ) );
								}
							}

							this.StartTask( new CleanupTask( this.LibraryAdapter, LocalFileSystem.Instance ) );
							this.StartPlaceAnalyzeTask();
						}
					} );
			}

		}

		public void UpdateChangedFolders()
		{
			if( this.LibraryAdapter != null )
			{
				// Runs the same media-kind update without rescanning; the returned list is
				// discarded and only the per-folder saves remain.
				this.LibraryAdapter.BeginInvoke( ( MediaLibrary mediaLibrary ) => this.ChangedFolders( mediaLibrary ) );
			}
		}

		/// <summary>
		/// Aligns each folder's scanned kinds with the kinds stored for it: "picture" maps to
		/// Image, "video" to Video, "music" to Audio. Example: stored {"video"} and scanned {Image}
		/// turns Image off and Video on, and the folder is saved and returned.
		/// </summary>
		private IList<IndexedFolder> ChangedFolders( MediaLibrary mediaLibrary )
		{
			List<IndexedFolder> changedFolders = new List<IndexedFolder>();
			foreach( var folder in mediaLibrary.IndexedFolders )
			{
				// The snapshot is taken before any SetMediaKindScanned call, so each check
				// compares against the folder's original state.
				var scannedMediaKinds = folder.ScannedMediaKinds.ToList();
				var folderMediaKinds = Drive.GetFolderMediaKinds(mediaLibrary.Entities, folder.Drive, LibraryPathHelper.GetLocalFolderNamePart(folder.FolderPath));

				var changed = false;
				if (folderMediaKinds.Contains("picture") && !scannedMediaKinds.Contains(MediaKind.Image))
				{
					folder.SetMediaKindScanned(MediaKind.Image, true);
					changed = true;
				}
				else if (!folderMediaKinds.Contains("picture") && scannedMediaKinds.Contains(MediaKind.Image))
				{
					folder.SetMediaKindScanned(MediaKind.Image, false);
					changed = true;
				}

				if (folderMediaKinds.Contains("video") && !scannedMediaKinds.Contains(MediaKind.Video))
				{
					folder.SetMediaKindScanned(MediaKind.Video, true);
					changed = true;
				}
				else if (!folderMediaKinds.Contains("video") && scannedMediaKinds.Contains(MediaKind.Video))
				{
					folder.SetMediaKindScanned(MediaKind.Video, false);
					changed = true;
				}

				if (folderMediaKinds.Contains("music") && !scannedMediaKinds.Contains(MediaKind.Audio))
				{
					folder.SetMediaKindScanned(MediaKind.Audio, true);
					changed = true;
				}
				else if (!folderMediaKinds.Contains("music") && scannedMediaKinds.Contains(MediaKind.Audio))
				{
					folder.SetMediaKindScanned(MediaKind.Audio, false);
					changed = true;
				}

				if (changed)
				{
					folder.SaveChanges(mediaLibrary);
					changedFolders.Add(folder);
					Trace.TraceInformation("======Changed Folder: " + folder.FolderPath);
				}
			}

			return changedFolders;
		}

		[SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
		public void ResumeResetThumbnailState()
		{
			try
			{
				if( Elnolin.IndexingManager.Properties.Settings.Default.ResumeResetThumbnailState )
				{
					this.ResetThumbnailState();
				}
			}
			catch( Exception e )
			{
				MHStackTrace.Instance.Trace( e );
			}
		}

		public void ResetThumbnailState()
		{
			// The flag is saved as true before any task starts and cleared only in
			// resetTask_Completed, so an interrupted reset is picked up by
			// ResumeResetThumbnailState.
			LibraryAdapter libraryAdapter = MediaLibraries.LocalLibrary;

			Elnolin.IndexingManager.Properties.Settings.Default.ResumeResetThumbnailState = true;
			Elnolin.IndexingManager.Properties.Settings.Default.Save();

			var resetTask = new ResetThumbnailStateTask( libraryAdapter );
			resetTask.Completed += this.resetTask_Completed;

			// The license task gets the reset task's priority and shares its completion handler
			// and counter.
			var licenseChangedTask = new LicenseHasChangedTask( resetTask.Priority, SmmComponents.GlobalMetadataProvider );
			licenseChangedTask.Completed += this.resetTask_Completed;

			// Each increment comes before its StartTask, so a task that finishes at once cannot
			// bring the counter to zero while the other is still uncounted.
			Interlocked.Increment( ref this.resetThumbnailTaskCounter );
			this.StartTask( licenseChangedTask );

			Interlocked.Increment( ref this.resetThumbnailTaskCounter );
			this.StartTask( resetTask );

			IndexedFolderCollection indexedFolders = null;

			// Reads IndexedFolders through Invoke and checks the captured value right afterwards,
			// unlike the BeginInvoke calls elsewhere.
			MediaLibraries.LocalLibrary.Invoke( ( MediaLibrary mediaLibrary ) =>
				{
					indexedFolders = mediaLibrary.IndexedFolders;
				}, DispatcherPriority.Normal );

			if( indexedFolders != null && indexedFolders.Count > 0 && this.UseThumbnailStore )
			{
				this.StartTask( new ThumbnailExtractionTask( libraryAdapter, LocalFileSystem.Instance, CommonSettings.Instance.LibraryChunkSize, CommonSettings.Instance.IsMulticoreSupport ) );
			}
		}

		/// <summary>
		/// Each completion decrements the counter. Example: two tasks take it from 2 to 1 to 0, and
		/// the flag is cleared only on reaching 0 if the task finishing last was not aborted.
		/// </summary>
		private void resetTask_Completed( object sender, TaskCompletedEventArgs e )
		{
			//this is the last finished task
			if( Interlocked.Decrement( ref this.resetThumbnailTaskCounter ) == 0
				&& !e.Task.IsAborted )
			{
				Elnolin.IndexingManager.Properties.Settings.Default.ResumeResetThumbnailState = false;
				Elnolin.IndexingManager.Properties.Settings.Default.Save();
			}
		}

		private void StartPlaceAnalyzeTask()
		{
			// Nothing is queued when place analysis is not licensed.
			if( PlaceAnalyzeTask.IsLicensed )
			{
				this.StartTask( new PlaceAnalyzeTask( this.LibraryAdapter, CommonSettings.Instance.PlaceMatchParameter ) );
			}
		}

		private void CancelPlaceAnalyze()
		{
			// Removes the place-analysis task and queues a new one, so analysis starts again after
			// deletions.
			this.RemovePlaceAnalyzeTask();
			this.StartPlaceAnalyzeTask();
		}

		#endregion methods

		#region fields

		private readonly Nero.MediaLibrary.FileSystemWatcher.AggregatingFileSystemWatcher fileSystemWatcher;
		/// <summary>
		/// Reports deleted and new indexed folders, created against the local library.
		/// </summary>
		private readonly SmmUpdateReporting sharedMediaManagementReporting = new SmmUpdateReporting(MediaLibraries.LocalLibrary);
		/// <summary>
		/// Used with Interlocked.Increment as a run-once flag for SMM synchronization.
		/// </summary>
		private int synchronizeWithSmm;
		/// <summary>
		/// Count of outstanding reset-related tasks, changed only through Interlocked.
		/// </summary>
		private long resetThumbnailTaskCounter;
		private KwikFileWatcherServiceLib.IKwikFSWatcher ntfsWatcher;
		private static readonly MediaLibraryIndexingManager instance;

		#endregion fields
	}
}
