// Stand-in for the host's helper libraries and the product SDK: tracing, path and string helpers, file and drive
// checks, the thread pool, the SDK's common settings and database mutex. Power management is plain: it traces.
namespace Nero.Framework.MediaLibrary.Helper
{
    using System;
    using System.IO;
    using Nero.Framework.MediaLibrary.Extensions;

    public class MHStackTrace
    {
        static MHStackTrace()
        {
            Instance = new MHStackTrace();
        }

        public static MHStackTrace Instance { get; private set; }

        public void Trace(Exception exception)
        {
            System.Diagnostics.Trace.TraceError(exception.ToString());
        }
    }

    public static class LibraryPathHelper
    {
        /// <summary>
        /// The name of the folder a folder URI names.
        /// </summary>
        public static string GetFolderNamePart(Uri uri)
        {
            return Path.GetFileName(uri.LocalPath.RemoveAnyTrailingDirectorySeparator());
        }

        public static string GetFileNamePart(Uri uri)
        {
            return Path.GetFileNameWithoutExtension(uri.LocalPath);
        }

        public static string GetExtensionPart(Uri uri)
        {
            return Path.GetExtension(uri.LocalPath);
        }

        public static string GetLocalDriveNamePart(string path)
        {
            return Path.GetPathRoot(path);
        }

        public static string GetLocalFolderNamePart(string path)
        {
            return path.Substring(Path.GetPathRoot(path).Length);
        }
    }

    public static class ShellHelper
    {
        public static string GetLocalizedFolderName(string path)
        {
            return Path.GetFileName(path.RemoveAnyTrailingDirectorySeparator());
        }
    }
}

namespace Nero.Framework.MediaLibrary.Extensions
{
    using System;
    using System.IO;
    using Nero.Framework.MediaLibrary.Helper;

    public static class StringExtensions
    {
        public static string AddTrailingDirectorySeparator(this string path)
        {
            return path.RemoveTrailingDirectorySeparator() + Path.DirectorySeparatorChar;
        }

        public static string RemoveTrailingDirectorySeparator(this string path)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar);
        }

        public static string AddTrailingAltDirectorySeparator(this string path)
        {
            return path.RemoveTrailingAltDirectorySeparator() + '/';
        }

        public static string RemoveTrailingAltDirectorySeparator(this string path)
        {
            return path.TrimEnd('/');
        }

        public static string RemoveAnyTrailingDirectorySeparator(this string path)
        {
            return path.TrimEnd('/', '\\');
        }

        /// <summary>
        /// True when the path is the folder or lies below it, ignoring case and a trailing separator. An empty
        /// folder holds nothing.
        /// </summary>
        public static bool IsInsideFolder(this string path, string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }

            string folderPath = folder.RemoveAnyTrailingDirectorySeparator();
            string itemPath = path.RemoveAnyTrailingDirectorySeparator();
            return itemPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase)
                || itemPath.StartsWith(folderPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetLocalFolderNamePart(this string path)
        {
            return LibraryPathHelper.GetLocalFolderNamePart(path);
        }

        /// <summary>
        /// The old path of a rename, else the path.
        /// </summary>
        public static string GetPathToSource(this FileSystemEventArgs e)
        {
            var renamed = e as RenamedEventArgs;
            return renamed != null ? renamed.OldFullPath : e.FullPath;
        }
    }
}

namespace Nero.Framework.SmmBasics.Extensions
{
    using System;
    using System.IO;

    public static class FileInfoExtensions
    {
        public static DateTime SafeLastWriteTimeUtc(this FileInfo file)
        {
            try
            {
                return file.LastWriteTimeUtc;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        public static DateTime SafeCreationTimeUtc(this FileInfo file)
        {
            try
            {
                return file.CreationTimeUtc;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }
    }
}

namespace Nero.Library
{
    using System.IO;

    public static class FileOperations
    {
        /// <summary>
        /// True when the path's root exists.
        /// </summary>
        public static bool IsDriveReady(string path)
        {
            return Directory.Exists(Path.GetPathRoot(path));
        }
    }
}

namespace Nero.Library.Diagnostics
{
    public static class Trace
    {
        public static void SetMark(string text)
        {
            System.Diagnostics.Trace.WriteLine("mark: " + text);
        }
    }
}

namespace Nero.Library.Extensions
{
    public static class StringCheckExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}

namespace Nero.Library.Helper
{
    using System;
    using System.Threading;

    public static class SimpleTaskThreadPool
    {
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(state => action());
        }
    }
}

namespace Elnolin.Sdk
{
    /// <summary>
    /// Guards the library database against other processes. No other process shares the stand-in's database,
    /// so there is none.
    /// </summary>
    public class DatabaseOwnerMutex
    {
        public static DatabaseOwnerMutex Instance
        {
            get { return null; }
        }

        public bool IsOwner { get; private set; }
    }
}

namespace Elnolin.Sdk.Helper
{
    public static class PowerManagementHelper
    {
        public static void SetPowerManagementMode()
        {
            System.Diagnostics.Trace.TraceInformation("power management mode set");
        }
    }
}

namespace Elnolin.Sdk.Properties
{
    using System.Configuration;

    public sealed class CommonSettings : ApplicationSettingsBase
    {
        private static readonly CommonSettings instance = (CommonSettings)Synchronized(new CommonSettings());

        public static CommonSettings Instance
        {
            get { return instance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("100")]
        public int LibraryChunkSize
        {
            get { return (int)this["LibraryChunkSize"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsMulticoreSupport
        {
            get { return (bool)this["IsMulticoreSupport"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("100")]
        public int PlaceMatchParameter
        {
            get { return (int)this["PlaceMatchParameter"]; }
        }
    }
}
