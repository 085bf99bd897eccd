namespace Elnolin.IndexingManager {
    using System;
    using System.IO;
    using NMDataServicesLib;
    using Nero.Framework.MediaLibrary.Extensions;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.SmmBasics;
    using Nero.FileScannerLib;

    /// <summary>
    /// Internal class implementing <c>IFileInfo</c> interface using generic
    /// linear file systems' accessor interfaces
    /// </summary>
    internal class GenericFileInfo : IFileInfo {
        /// <summary>
        /// Construct a new Instance with the given file uri
        /// </summary>
        /// <param name="fileUri">Uri of the file to encapsulate.</param>
        public GenericFileInfo(Uri fileUri) {
            // Both accessors for the same entry must open, or the instance keeps IsValid false and
            // every captured property stays at its default.
            INMDSDirEntryBasicInfo dirEntry = null;
            INMDSDirEntrySourceInfo dirEntrySource = null;
            try {
                dirEntry = UriAccessFactory.OpenUriAs<INMDSDirEntryBasicInfo>(fileUri);
                dirEntrySource = UriAccessFactory.OpenUriAs<INMDSDirEntrySourceInfo>(fileUri);

                if (dirEntry != null && dirEntrySource != null) {
                    Initialize(dirEntry, dirEntrySource);
                    this.IsValid = true;
                }
            } finally {
                // Released in finally so the COM references are dropped even when Initialize
                // throws; nothing keeps them after construction.
                if (dirEntrySource != null) {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(dirEntrySource);
                    dirEntrySource = null;
                }
                if (dirEntry != null) {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(dirEntry);
                    dirEntry = null;
                }
            }
        }

        /// <summary>
        /// Construct a new Instance with the given file entry from the given
        /// directory
        /// </summary>
        /// <param name="directory">Directory containing the file.</param>
        /// <param name="entryId">Id of the file entry in directory.</param>
        public GenericFileInfo(INMDSDirectory directory, String entryId) {
            // Same protocol as the Uri constructor, with the accessors looked up by entry id
            // inside the directory.
            INMDSDirEntryBasicInfo dirEntry = null;
            INMDSDirEntrySourceInfo dirEntrySource = null;
            try {
                dirEntry = UriAccessFactory.GetAccessorForId<INMDSDirEntryBasicInfo>(directory, entryId);
                dirEntrySource = UriAccessFactory.GetAccessorForId<INMDSDirEntrySourceInfo>(directory, entryId);

                if (dirEntry != null && dirEntrySource != null) {
                    Initialize(dirEntry, dirEntrySource);
                    this.IsValid = true;
                }
            } finally {
                if (dirEntrySource != null) {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(dirEntrySource);
                    dirEntrySource = null;
                }
                if (dirEntry != null) {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(dirEntry);
                    dirEntry = null;
                }
            }
        }
        private void Initialize(INMDSDirEntryBasicInfo basicInfo, INMDSDirEntrySourceInfo sourceInfo) {
            // Trailing separators are stripped first so the name and extension come from the last
            // path segment instead of an empty one.
            String fileUri = sourceInfo.GetUri().RemoveAnyTrailingDirectorySeparator();
            this.Uri = new Uri(fileUri);
            this.Extension = LibraryPathHelper.GetExtensionPart(this.Uri);
            this.Name = LibraryPathHelper.GetFileNamePart(this.Uri) + this.Extension;
            NMDSInt64 fileSize = basicInfo.GetFileSize();
            // The low half is cast to uint so its top bit is not sign-extended; lHigh = 1, lLow =
            // -1 gives 4294967296 + 4294967295 = 8589934591.
            this.Length = (uint)fileSize.lLow + ((long)fileSize.lHigh << 32);

            NMDSTimeStamp accessTime, modifyTime, createTime;
            // The out arguments come back in create, modify, access order, unlike the declaration
            // order above.
            basicInfo.GetFileTimes(out createTime, out modifyTime, out accessTime);
            try {
                // The two 32-bit halves form a FILETIME count; FromFileTimeUtc throws for values
                // outside its range, handled below.
                this.LastWriteTimeUtc = DateTime.FromFileTimeUtc(((long)modifyTime.lHigh << 32) + (uint)modifyTime.lLow);
            } catch (ArgumentOutOfRangeException) {
                // Invalid date time values in windows DOS filesystem format. Default as DateTime.MinValue
                this.LastWriteTimeUtc = new DateTime();
            }

            try {
                this.CreationTimeUtc = DateTime.FromFileTimeUtc(((long)createTime.lHigh << 32) + (uint)createTime.lLow);
            } catch (ArgumentOutOfRangeException) {
                // Invalid date time values in windows DOS filesystem format. Default as DateTime.MinValue
                this.CreationTimeUtc = new DateTime();
            }

            Int32 fsAttributes = basicInfo.GetAttributes();
            this.IsSystemOrHidden = (fsAttributes & 0x18) != 0;
        }

        /// <summary>
        /// True only when both accessors were obtained and Initialize completed.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// The Path of the file. Never null
        /// </summary>
        public Uri Uri { get; private set; }

        /// <summary>
        /// The Name of the file, including its extension
        /// </summary>
        public String Name { get; private set; }

        /// <summary>
        /// The Extension of the file, including the .
        /// </summary>
        public String Extension { get; private set; }

        /// <summary>
        /// The length of the file in bytes
        /// </summary>
        public Int64 Length { get; private set; }

        /// <summary>
        /// Checks Whether or not the file exists
        /// </summary>
        public bool Exists {
            // Queried live on each read, unlike the other properties, which are captured once at
            // construction.
            get { return GenericFileSystem.Instance.FileExists(this.Uri); }
        }

        /// <summary>
        /// The last write time of the file, in coordinated universal time
        /// </summary>
        public DateTime LastWriteTimeUtc { get; private set; }

        /// <summary>
        /// The creation time of the file, in coordinated universal time.
        /// </summary>
        public DateTime CreationTimeUtc { get; private set; }

        /// <summary>
        /// Flag denoting whether the file meta data indicates that it is a
        /// system or hidden on the file system.
        /// </summary>
        public bool IsSystemOrHidden { get; private set; }

        /// <summary>
        /// Deletion through the generic accessors is not offered; this always throws.
        /// </summary>
        public void Delete() {
            throw new NotSupportedException();
        }

        public bool IsDriveReady {
            get {
                // Also evaluated live on every read.
                return GenericFileSystem.Instance.IsDriveReady(Uri);
            }
        }
    }
}
