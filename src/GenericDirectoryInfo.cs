/*
 * Represents one scanned folder: the constructor reads the folder URI from the directory object
 * and derives its name, then the scanner adds entries through AddFile. GetFiles returns the files
 * kept so far.
 */
using Nero.FileScannerLib;
using NMDataServicesLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Nero.Framework.SmmBasics;
using Nero.Framework.MediaLibrary.Helper;
using Nero.Framework.MediaLibrary.Extensions;

namespace Elnolin.IndexingManager
{
    internal class GenericDirectoryInfo : IDirectoryInfo
    {
        /// <summary>
        /// Filled only by AddFile; entries that throw or report themselves invalid are never added.
        /// </summary>
        private List<IFileInfo> files = new List<IFileInfo>();

        public GenericDirectoryInfo(INMDSDirectory directory)
        {
            INMDSDirEntrySourceInfo entrySrcInfo = null;
            try
            {
                entrySrcInfo = UriAccessFactory.GetAccessorForId<INMDSDirEntrySourceInfo>(directory, null);

                string currentFolderPath = entrySrcInfo.GetUri();
                // The trailing separator makes the URI name a folder, so relative URIs resolved
                // against it land inside it.
                Uri = new Uri(currentFolderPath.AddTrailingAltDirectorySeparator());
                Name = LibraryPathHelper.GetFolderNamePart(Uri);
            }
            finally
            {
                // The accessor is released whether or not reading the URI succeeded; the directory
                // object itself is not released here.
                if (entrySrcInfo != null)
                {
                    Marshal.ReleaseComObject(entrySrcInfo);
                    entrySrcInfo = null;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void AddFile(INMDSDirectory directory, string entryId)
        {
            // A failure on one entry is traced and swallowed, so one unreadable file does not stop
            // the listing.
            try
            {
                GenericFileInfo fileInfo = new GenericFileInfo(directory, entryId);

                if (fileInfo.IsValid)
                {
                    files.Add(fileInfo);
                }
            }
            catch (Exception exp)
            {
                MHStackTrace.Instance.Trace(exp);
            }
        }

        public Uri Uri
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public IEnumerable<IFileInfo> GetFiles()
        {
            return files;
        }


    }
}
