/*
 * Implements IFileSystem for local paths reached through file uris, as one shared instance. Each
 * public method first rejects a null uri and, except IsInSystemFolder, a non-file uri, then works
 * on the uri's LocalPath through System.IO or helpers. Directory enumeration walks the tree lazily
 * in pre-order, skipping system locations and hidden or system folders, and wraps each visited
 * folder as a LocalFSDirectoryInfo. Failures while scanning or building file info are traced and
 * give empty results or null instead of exceptions.
 */
namespace Elnolin.IndexingManager {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Nero.Framework.MediaLibrary.Extensions;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.FileScannerLib;
    using Nero.Library;

    public class LocalFileSystem : IFileSystem {
        /// <summary>
        /// Static field initializers run before this static constructor body, so the instance's
        /// .ctor trace mark is recorded before the .cctor mark.
        /// </summary>
        static LocalFileSystem() {
            Nero.Library.Diagnostics.Trace.SetMark(typeof(LocalFileSystem).FullName + " (.cctor)");
        }

        private static LocalFileSystem instance = new LocalFileSystem();

        public static LocalFileSystem Instance {
            get {
                return instance;
            }
        }

        private LocalFileSystem() {
            Nero.Library.Diagnostics.Trace.SetMark(this.GetType().FullName + " (.ctor)");
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IEnumerable<IDirectoryInfo> GetDirectoriesRecursive(Uri rootFolder) {
            if (rootFolder == null) {
                throw new ArgumentNullException("rootFolder");
            }

            if (!rootFolder.IsFile) {
                throw new ArgumentException("LocalFileSystem only works with file uris", "rootFolder");
            }

            // The private overload is an iterator, so this call only builds the DirectoryInfo and
            // the enumerator. The catch sees failures of the DirectoryInfo constructor, such as a
            // malformed path, while errors during enumeration are handled inside the iterator.
            try {
                return this.GetDirectoriesRecursive(new DirectoryInfo(rootFolder.LocalPath));
            } catch(Exception e) {
                MHStackTrace.Instance.Trace(e);
            }

            return new IDirectoryInfo[] { };
        }

        private IEnumerable<IDirectoryInfo> GetDirectoriesRecursive(DirectoryInfo directory) {
            DirectoryInfo[] subDirectories = null;
            // C# allows yield break but not yield return inside a try that has catch clauses, so
            // the folder itself is yielded only after this block.
            try {
                // Skip special system folders
                if(this.IsInSystemFolder(new Uri(directory.FullName))) {
                    // Returning here drops the folder and its whole subtree, because its
                    // subfolders are never listed.
                    yield break;
                }

                // Skip any hidden or system folders
                if ((directory.Attributes & (FileAttributes.Hidden|FileAttributes.System)) != 0 
                        && !directory.Root.FullName.Equals(directory.FullName, StringComparison.OrdinalIgnoreCase)) {
                    // Exception: Volume root folders can be hidden or system - these
                    // are still scanned
                    yield break;
                }

                // Reading Attributes or listing subfolders can throw for missing or unreadable
                // folders. The catches below end only this branch, and sibling folders are still
                // scanned by their own iterators.
                subDirectories = directory.GetDirectories();
            } catch (PathTooLongException e) {
                Trace.TraceWarning(string.Format(CultureInfo.InvariantCulture, "Path Is Too Long: {0}", e));

                // We can not scan the given directory - break out of this recursive path
                yield break;
            } catch (Exception e) {
                string directoryName = string.Empty;
                if (directory != null && !string.IsNullOrEmpty(directory.FullName)){
                    directoryName = directory.FullName;
                }
                Trace.TraceError("Unable to get subfolders of [" + directoryName + "]:" + e.ToString());
                MHStackTrace.Instance.Trace(e);
                yield break;
            }

            // The order is pre-order: a folder comes before its descendants, and each subfolder's
            // tree is fully yielded before the next sibling's, e.g. A, A\B, A\B\C, A\D.
            yield return new LocalFSDirectoryInfo(directory);

            if (subDirectories != null) {
                foreach (DirectoryInfo subDirectory in subDirectories) {
                    foreach (var subFolder in this.GetDirectoriesRecursive(subDirectory)) {
                        yield return subFolder;
                    }
                }
            }
        }

        public Uri GetDirectoryName(Uri uri) {
            if (uri == null) {
                throw new ArgumentNullException("uri");
            }

            if (!uri.IsFile) {
                throw new ArgumentException("LocalFileSystem only works with file uris", "uri");
            }

            // Example: a uri for C:\Music\a.mp3 gives local path C:\Music\a.mp3, its parent
            // C:\Music, then C:\Music\ once the trailing separator is added.
            return new Uri(System.IO.Path.GetDirectoryName(uri.LocalPath).AddTrailingDirectorySeparator());
        }

        public String GetLocalizedFolderName(Uri uri) {
            if (uri == null) {
                throw new ArgumentNullException("uri");
            }

            if (!uri.IsFile) {
                throw new ArgumentException("LocalFileSystem only works with file uris", "uri");
            }

            return ShellHelper.GetLocalizedFolderName(uri.LocalPath);
        }

        public bool DirectoryExists(Uri uri) {
            if (uri == null) {
                throw new ArgumentNullException("uri");
            }

            if (!uri.IsFile) {
                throw new ArgumentException("LocalFileSystem only works with file uris", "uri");
            }

            return System.IO.Directory.Exists(uri.LocalPath);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IFileInfo GetFileInfo(Uri uri) {
            if (uri == null) {
                throw new ArgumentNullException("uri");
            }

            if (!uri.IsFile) {
                throw new ArgumentException("LocalFileSystem only works with file uris", "uri");
            }

            try {
                // FileInfo does not require the file to exist, so a missing file still gets a
                // wrapper; only constructor failures, such as an invalid path, are traced and
                // turned into null.
                return new LocalFSFileInfo(new System.IO.FileInfo(uri.LocalPath));
            } catch (Exception e) {
                MHStackTrace.Instance.Trace(e);
            }

            return null;
        }

        public bool FileExists(Uri uri) {
            if (uri == null) {
                throw new ArgumentNullException("uri");
            }

            if (!uri.IsFile) {
                throw new ArgumentException("LocalFileSystem only works with file uris", "uri");
            }

            // File.Exists gives false for directories and for paths it cannot check, rather than
            // throwing.
            return System.IO.File.Exists(uri.LocalPath);
        }

        /// <summary>
        /// Known folders treated as system locations; SystemFolders adds the temp path to these
        /// seven.
        /// </summary>
        static Environment.SpecialFolder[] specialFolders = new Environment.SpecialFolder[] {
          Environment.SpecialFolder.ApplicationData,
          Environment.SpecialFolder.CommonApplicationData,
          Environment.SpecialFolder.CommonProgramFiles,
          Environment.SpecialFolder.Cookies,
          Environment.SpecialFolder.InternetCache,
          Environment.SpecialFolder.LocalApplicationData,
          Environment.SpecialFolder.System,
        };

        public bool IsInSystemFolder(Uri uri) {
            if (uri == null) {
                throw new ArgumentNullException("uri");
            }

            var path = uri.LocalPath;
            // Any stops at the first folder that contains the path. SystemFolders is enumerated
            // anew on every call, so the folder paths are looked up each time.
            return SystemFolders.Any(systemFolder => path.IsInsideFolder(systemFolder));
        }

        private static IEnumerable<string> SystemFolders {
            get {
                foreach (var sf in specialFolders) {
                    yield return Environment.GetFolderPath(sf);
                }

                yield return Path.GetTempPath();
            }
        }

        public bool IsDriveReady(Uri uri) {
            if (uri == null) {
                throw new ArgumentNullException("uri");
            }

            if (uri.IsFile) {
                return FileOperations.IsDriveReady(uri.LocalPath);
            }

            throw new ArgumentException("File uri expected");
        }
    }
}
