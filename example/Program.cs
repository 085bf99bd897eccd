// The start: plays the host program's part. It indexes the folders given on the command line, prints each task as it
// starts and completes and the library's entries whenever no task is active, and follows file changes until standard
// input ends.
namespace Elnolin.IndexingManager.Example
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;
    using Nero.MediaLibrary;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: mono Example.exe FOLDER...");
                return 2;
            }

            LibraryAdapter library = MediaLibraries.LocalLibrary;

            // The manager binds its file watcher to the dispatcher of this thread, which runs it below.
            var manager = MediaLibraryIndexingManager.Instance;
            manager.ScanStarted += (sender, e) => Console.WriteLine("ScanStarted");
            manager.StateChanged += (sender, e) =>
            {
                Console.WriteLine("{0} {1}", e.ActiveTasks.Contains(e.ProcessedTask) ? "started  " : "completed", e.ProcessedTask.GetType().Name);
                if (e.ActiveTasks.Count == 0)
                {
                    library.Invoke(PrintEntries, DispatcherPriority.Normal);
                }
            };

            // The host's library already holds its folders: they are saved without notice.
            library.Invoke(
                mediaLibrary =>
                {
                    foreach (var folder in args)
                    {
                        mediaLibrary.IndexedFolders.Add(Path.GetFullPath(folder));
                    }

                    mediaLibrary.IndexedFolders.SaveChanges(false);
                },
                DispatcherPriority.Normal);

            manager.ResumeResetThumbnailState();
            manager.StartScanning();

            var dispatcher = Dispatcher.CurrentDispatcher;
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }

                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)Dispatcher.ExitAllFrames);
            }) { IsBackground = true }.Start();
            Dispatcher.Run();
            return 0;
        }

        private static void PrintEntries(MediaLibrary mediaLibrary)
        {
            Console.WriteLine("entries:");
            foreach (var entry in mediaLibrary.Entries.OrderBy(item => item.Uri.LocalPath))
            {
                Console.WriteLine("  {0}  {1} bytes  thumbnail: {2}", entry.Uri.LocalPath, entry.Length, entry.HasThumbnail ? "yes" : "no");
            }
        }
    }
}
