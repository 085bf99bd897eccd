/*
 * Adapts a System.IO.FileInfo to IFileInfo by reading every property straight from the wrapped
 * object, so values follow whatever state FileInfo has cached. Drive readiness is delegated to the
 * LocalFileSystem singleton.
 */
namespace Elnolin.IndexingManager {
    using System;
    using System.IO;
    using Nero.Framework.MediaLibrary.Extensions;
    using Nero.Framework.SmmBasics.Extensions;
    using Nero.FileScannerLib;

    internal class LocalFSFileInfo : IFileInfo {
        public LocalFSFileInfo(FileInfo fileInfo) {
            this.fileInfo = fileInfo;
        }

        private FileInfo fileInfo;
        public Uri Uri {
            get { return new Uri(this.fileInfo.FullName); }
        }

        public String Name {
            get { return this.fileInfo.Name; }
        }

        public String Extension {
            get { return this.fileInfo.Extension; }
        }

        public Int64 Length {
            get { return this.fileInfo.Length; }
        }

        public bool Exists {
            get { return this.fileInfo.Exists; }
        }

        public DateTime LastWriteTimeUtc {
            get { return this.fileInfo.SafeLastWriteTimeUtc(); }
        }

        public DateTime CreationTimeUtc {
            get { return this.fileInfo.SafeCreationTimeUtc(); }
        }

        public bool IsSystemOrHidden {
            get {
                // True when either the Hidden or the System bit is set; a file that is only
                // read-only or archived gives false.
                return (this.fileInfo.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
            }
        }

        public void Delete() {
            // Deletes the file on disk through FileInfo; this does nothing if the file is already
            // gone, and errors such as denied access propagate to the caller.
            this.fileInfo.Delete();
        }

        public bool IsDriveReady {
            get {
                return LocalFileSystem.Instance.IsDriveReady(Uri);
            }
        }
    }
}
