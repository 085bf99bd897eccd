/*
 * Adapts a System.IO.DirectoryInfo to the IDirectoryInfo interface used by the indexing code. It
 * exposes the directory's full path as a Uri, its name, and its files wrapped as LocalFSFileInfo
 * objects.
 */
namespace Elnolin.IndexingManager {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.FileScannerLib;
    using Nero.Framework.MediaLibrary.Extensions;

    internal class LocalFSDirectoryInfo : IDirectoryInfo {
        public LocalFSDirectoryInfo(DirectoryInfo directoryInfo) {
            this.directoryInfo = directoryInfo;
        }

        private DirectoryInfo directoryInfo;
        public Uri Uri {
            get { return new Uri(this.directoryInfo.FullName); }
        }

        public string Name {
            get { return this.directoryInfo.Name; }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IEnumerable<IFileInfo> GetFiles() {
            try {
                // DirectoryInfo.GetFiles runs at once, so access errors land in the catch, which
                // traces them and returns an empty sequence. The Select that wraps each file runs
                // only when the result is enumerated.
                return this.directoryInfo.GetFiles()
                    .Select(file => new LocalFSFileInfo(file));
            } catch (Exception ex) {
                MHStackTrace.Instance.Trace(ex);
            }

            return new IFileInfo[] { };
        }
    }
}
