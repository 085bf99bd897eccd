/*
 * Presents the data-services layer as a file system for the indexer through one shared instance.
 * GetDirectoriesRecursive opens a root URI and walks the tree depth-first. Each folder's
 * GenericDirectoryInfo is yielded after all of its sub-folders, and it holds the valid files found
 * directly in that folder. The existence checks, file lookup and drive probe each open the URI and
 * read what they need. They trace failures and answer false or null instead of throwing. COM
 * accessors are released with Marshal.ReleaseComObject after use.
 */
using System;
using NMDataServicesLib;
using NMCoFoundationLib;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using Nero.FileScannerLib;
using Nero.Framework.MediaLibrary.Extensions;
using Nero.Framework.MediaLibrary.Helper;
using Nero.Framework.SmmBasics;
using System.Collections.Generic;
using System.IO;
using Nero.Library.Extensions;

namespace Elnolin.IndexingManager
{
    public class GenericFileSystem : IFileSystem
    {
        /// <summary>
        /// Bit tested in an entry's attributes: set means a directory, clear means a file. For
        /// example, attributes 0x12 give a directory and 0x20 a file.
        /// </summary>
        private const int DirectoryAttributeFlag = 2;

        private static GenericFileSystem instance;

        /// <summary>
        /// The static constructor creates the only instance, so Instance is never null once the
        /// type is touched.
        /// </summary>
        static GenericFileSystem()
        {
            instance = new GenericFileSystem();

            Nero.Library.Diagnostics.Trace.SetMark(typeof(GenericFileSystem).FullName + " (.cctor)");
        }

        private GenericFileSystem()
        {
            Nero.Library.Diagnostics.Trace.SetMark(this.GetType().FullName + " (.ctor)");
        }

        public static GenericFileSystem Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// A root that cannot be opened is traced and gives an empty sequence. As an iterator, this
        /// method opens nothing until the caller starts enumerating.
        /// </summary>
        public IEnumerable<IDirectoryInfo> GetDirectoriesRecursive(Uri rootFolder)
        {
            INMDSDirectory nmDSdirectory = null;
            try
            {
                nmDSdirectory = UriAccessFactory.OpenUriAs<INMDSDirectory>(rootFolder);
            }
            catch (Exception exp)
            {
                MHStackTrace.Instance.Trace(exp);
            }

            if (nmDSdirectory != null)
            {
                IEnumerable<IDirectoryInfo> infos = null;

                try
                {
                    infos = GetDirectoriesRecursive(nmDSdirectory);
                }
                catch (FileNotFoundException)
                {
                    System.Diagnostics.Trace.Fail("GetDirectoriesRecursive encounter FileNotFoundException, maybe device was removed.");
                }

                if (infos != null)
                {
                    foreach (IDirectoryInfo info in infos)
                    {
                        yield return info;
                    }
                }
            }
        }

        /// <summary>
        /// Owns directory: the finally block releases it and the enumerator when iteration ends.
        /// That includes a caller stopping early, because disposing the iterator runs finally. Each
        /// child accessor is handed to the recursive call, which releases it in turn.
        /// </summary>
        private static IEnumerable<IDirectoryInfo> GetDirectoriesRecursive(INMDSDirectory directory)
        {
            INMCFStringEnumerator directoryEnumerator = null;
            try
            {
                GenericDirectoryInfo self;

                try
                {
                    // If the folder info or the child enumeration cannot be obtained, this folder
                    // and everything below it are skipped.
                    self = new GenericDirectoryInfo(directory);
                    directoryEnumerator = directory.EnumChildrenIds(0);

                    if (directoryEnumerator == null)
                    {
                        yield break;
                    }
                }
                catch (Exception exp)
                {
                    MHStackTrace.Instance.Trace(exp);
                    yield break;
                }

                while (true)
                {
                    // If reading the current id throws, the loop goes on with an empty id; the
                    // accessor lookup for that id then usually fails and the entry is skipped.
                    string entryId = string.Empty;
                    // Tells a failure in MoveNext apart from one in GetCurrent after a successful
                    // move.
                    bool hasMoved = false;

                    try
                    {
                        if (!directoryEnumerator.MoveNext())
                        {
                            break;
                        }

                        hasMoved = true;
                        entryId = directoryEnumerator.GetCurrent();
                    }
                    catch (Exception ex)
                    {
                        MHStackTrace.Instance.Trace(ex);

                        // An enumerator that cannot move on (the device was removed, say) fails
                        // again on every call, so the listing of this directory ends here.
                        if (!hasMoved)
                        {
                            break;
                        }
                    }

                    bool isDirectory = false;

                    INMDSDirEntryBasicInfo entryBasicInfo = null;
                    try
                    {
                        entryBasicInfo = UriAccessFactory.GetAccessorForId<INMDSDirEntryBasicInfo>(directory, entryId);
                        // Entries whose attributes cannot be read are skipped by the continue
                        // below, after the finally block has released the accessor.
                        isDirectory = (entryBasicInfo.GetAttributes() & DirectoryAttributeFlag) != 0;
                    }
                    catch (Exception exp)
                    {
                        MHStackTrace.Instance.Trace(exp);
                        continue;
                    }
                    finally
                    {
                        if (entryBasicInfo != null)
                        {
                            Marshal.ReleaseComObject(entryBasicInfo);
                        }
                    }

                    // Sub-folders are expanded in place, so all their results stream out before
                    // this folder's own entry.
                    if (isDirectory)
                    {
                        // This is a sub-directory

                        INMDSDirectory childDir = null;
                        try
                        {
                            childDir = UriAccessFactory.GetAccessorForId<INMDSDirectory>(directory, entryId);
                        }
                        catch (Exception exp)
                        {
                            MHStackTrace.Instance.Trace(exp);
                        }

                        // A child that cannot be opened is skipped along with its whole subtree.
                        if (childDir != null)
                        {
                            // Recursive call to process the sub-directory
                            foreach (IDirectoryInfo subDirectoryInfo in GetDirectoriesRecursive(childDir))
                            {
                                yield return subDirectoryInfo;
                            }
                        }
                    }
                    else
                    {
                        // Only files directly in this folder are added here; files in sub-folders
                        // go to their own infos.
                        self.AddFile(directory, entryId);
                    }
                }

                // Yielded only after the full listing, so its file list is complete when the
                // caller sees it.
                yield return self;
            }
            finally
            {
                if (directoryEnumerator != null)
                {
                    Marshal.ReleaseComObject(directoryEnumerator);
                }

                // The directory passed in is released here, so callers must not use it once
                // enumeration has ended.
                Marshal.ReleaseComObject(directory);
            }
        }

        public Uri GetDirectoryName(Uri uri)
        {
            return new Uri(uri, new Uri(".", UriKind.Relative));
        }

        public string GetLocalizedFolderName(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            // The trailing separator is removed first, so Path.GetFileName returns the last folder
            // segment: /c:/music/rock/ gives "rock". AbsolutePath is escaped, so a space appears
            // as %20.
            return Path.GetFileName(uri.AbsolutePath.RemoveTrailingAltDirectorySeparator());
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool DirectoryExists(Uri uri)
        {
            try
            {
                // Any failure, including a URI the factory cannot open, is traced and reported as
                // false.
                INMDSDirEntryBasicInfo item = UriAccessFactory.OpenUriAs<INMDSDirEntryBasicInfo>(uri);
                if (item != null)
                {
                    int attributes = item.GetAttributes();
                    Marshal.ReleaseComObject(item);
                    return (attributes & DirectoryAttributeFlag) != 0;
                }
            }
            catch (Exception exp)
            {
                MHStackTrace.Instance.Trace(exp);
            }

            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool FileExists(Uri uri)
        {
            try
            {
                INMDSDirEntryBasicInfo item = UriAccessFactory.OpenUriAs<INMDSDirEntryBasicInfo>(uri);
                if (item != null)
                {
                    int attributes = item.GetAttributes();
                    Marshal.ReleaseComObject(item);
                    // True only for an entry that exists and lacks the directory bit; a missing
                    // entry gives false, as in DirectoryExists.
                    return (attributes & DirectoryAttributeFlag) == 0;
                }
            }
            catch (Exception exp)
            {
                MHStackTrace.Instance.Trace(exp);
            }

            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public IFileInfo GetFileInfo(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            try
            {
                // Null is returned both when construction throws and when the file reports itself
                // invalid, so callers need only a null check.
                GenericFileInfo fileInfo = new GenericFileInfo(uri);

                if (fileInfo.IsValid)
                {
                    return fileInfo;
                }
            }
            catch (Exception exp)
            {
                MHStackTrace.Instance.Trace(exp);
            }

            return null;
        }

        public bool IsInSystemFolder(Uri uri)
        {
            // No location is treated as a system folder.
            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public bool IsDriveReady(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            INMDSDirEntrySourceInfo drv = null;
            string driveUriString = uri.GetLeftPart(UriPartial.Authority);

            if (driveUriString.IsNullOrEmpty())
            {
                return false;
            }

            try
            {
                drv = UriAccessFactory.OpenUriAs<INMDSDirEntrySourceInfo>(new Uri(driveUriString));
                // Reading the URI is the probe: success means the drive answered, and any
                // exception means it is not ready.
                drv.GetUri();
                return true;
            }
            catch (Exception exp)
            {
                MHStackTrace.Instance.Trace(exp);
                return false;
            }
            finally
            {
                if (drv != null)
                {
                    Marshal.ReleaseComObject(drv);
                }
            }
        }
    }
}
