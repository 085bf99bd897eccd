// Stand-in for the shared media stores (SMM) and their contracts: the metadata store (media paths with a change
// counter) and the thumbnail store (object ids), held in memory; media paths, volumes, media kinds and the stores'
// exceptions.
namespace Nero.Framework.GlobalMetadataProvider
{
    using System.Collections.Generic;
    using System.Linq;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmContracts;

    public static class SmmComponents
    {
        static SmmComponents()
        {
            GlobalMetadataProvider = new MetadataStore();
            GlobalThumbnailProvider = new ThumbnailStore();
        }

        public static MetadataStore GlobalMetadataProvider { get; private set; }

        public static ThumbnailStore GlobalThumbnailProvider { get; private set; }
    }

    /// <summary>
    /// The metadata store. Paths and Add are for the stand-in's scanning tasks and for tests.
    /// </summary>
    public class MetadataStore
    {
        private readonly List<IMediaPath> paths = new List<IMediaPath>();
        private long changeIndex;

        public IList<IMediaPath> Paths
        {
            get
            {
                lock (this.paths)
                {
                    return this.paths.ToArray();
                }
            }
        }

        public void Add(IMediaPath path)
        {
            lock (this.paths)
            {
                if (!this.paths.Any(item => MediaPath.ObjectId(item) == MediaPath.ObjectId(path)))
                {
                    this.paths.Add(path);
                    this.changeIndex++;
                }
            }
        }

        /// <summary>
        /// Removes the path and all below it; returns the new change index.
        /// </summary>
        public long Delete(IMediaPath path)
        {
            lock (this.paths)
            {
                this.paths.RemoveAll(item => MediaPath.IsAtOrBelow(item, path));
                return ++this.changeIndex;
            }
        }

        public IEnumerable<long> DeleteRange(IEnumerable<IMediaPath> paths)
        {
            return paths.Select(this.Delete).ToArray();
        }

        /// <summary>
        /// Moves the path and all below it; returns the new change index, or -1 when oldPath is not stored.
        /// </summary>
        public long Rename(IMediaPath oldPath, IMediaPath newPath)
        {
            lock (this.paths)
            {
                var moved = this.paths.Where(item => MediaPath.IsAtOrBelow(item, oldPath)).ToList();
                if (moved.Count == 0)
                {
                    return -1;
                }

                this.paths.RemoveAll(moved.Contains);
                this.paths.AddRange(moved.Select(item => MediaPath.CreateFromWindowsPath(newPath.Volume, newPath.Path + item.Path.Substring(oldPath.Path.Length), item.IsDirectory)));
                return ++this.changeIndex;
            }
        }
    }

    /// <summary>
    /// The thumbnail store. ObjectIds and Add are for the stand-in's extraction task and for tests.
    /// </summary>
    public class ThumbnailStore
    {
        private readonly HashSet<string> objectIds = new HashSet<string>();

        public IList<string> ObjectIds
        {
            get
            {
                lock (this.objectIds)
                {
                    return this.objectIds.ToArray();
                }
            }
        }

        public void Add(string objectId)
        {
            lock (this.objectIds)
            {
                this.objectIds.Add(objectId);
            }
        }

        public void Delete(string objectId)
        {
            lock (this.objectIds)
            {
                this.objectIds.Remove(objectId);
            }
        }

        /// <summary>
        /// Gives the thumbnails at and below oldPath the object ids of their new paths.
        /// </summary>
        public void Rename(IMediaPath oldPath, IMediaPath newPath)
        {
            string oldId = MediaPath.ObjectId(oldPath);
            lock (this.objectIds)
            {
                foreach (var objectId in this.objectIds.Where(item => item == oldId || item.StartsWith(oldId + "/")).ToList())
                {
                    this.objectIds.Remove(objectId);
                    this.objectIds.Add(MediaPath.ObjectId(newPath) + objectId.Substring(oldId.Length));
                }
            }
        }
    }
}

namespace Nero.MediaLibrary.SmmComponents
{
    using System.Collections.Generic;
    using Nero.Framework.SmmContracts;
    using Stores = Nero.Framework.GlobalMetadataProvider.SmmComponents;

    public static class GlobalMetadataProvider
    {
        public static long Delete(IMediaPath path)
        {
            return Stores.GlobalMetadataProvider.Delete(path);
        }

        public static IEnumerable<long> DeleteRange(IEnumerable<IMediaPath> paths)
        {
            return Stores.GlobalMetadataProvider.DeleteRange(paths);
        }

        public static long Rename(IMediaPath oldPath, IMediaPath newPath)
        {
            return Stores.GlobalMetadataProvider.Rename(oldPath, newPath);
        }
    }

    public static class GlobalStreamThumbnailProvider
    {
        public static void Delete(string objectId)
        {
            Stores.GlobalThumbnailProvider.Delete(objectId);
        }

        public static void Rename(IMediaPath oldPath, IMediaPath newPath)
        {
            Stores.GlobalThumbnailProvider.Rename(oldPath, newPath);
        }
    }
}

namespace Nero.Framework.SmmContracts
{
    using Elnolin.Library;

    public interface IMediaPath
    {
        VolumeDescriptor Volume { get; }

        /// <summary>
        /// The path inside the volume, without a trailing separator.
        /// </summary>
        string Path { get; }

        bool IsDirectory { get; }
    }
}

namespace Nero.Framework.SmmContracts.MediaLibrary
{
    public enum MediaKind
    {
        Image,
        Video,
        Audio,
    }
}

namespace Nero.Framework.SmmBasics
{
    using System;
    using ElnolinExceptions;
    using Elnolin.Library;
    using Nero.Framework.MediaLibrary.Extensions;
    using Nero.Framework.MediaLibrary.Helper;
    using Nero.Framework.SmmContracts;

    public class MediaPath : IMediaPath
    {
        public MediaPath(Uri uri, bool isDirectory)
        {
            if (!uri.IsFile)
            {
                throw new ArgumentException("A media path needs a file URI: " + uri, "uri");
            }

            this.Volume = new VolumeDescriptor(LibraryPathHelper.GetLocalDriveNamePart(uri.LocalPath));
            this.Path = uri.LocalPath.GetLocalFolderNamePart().RemoveAnyTrailingDirectorySeparator();
            this.IsDirectory = isDirectory;
        }

        private MediaPath(VolumeDescriptor volume, string path, bool isDirectory)
        {
            this.Volume = volume;
            this.Path = path.RemoveAnyTrailingDirectorySeparator();
            this.IsDirectory = isDirectory;
        }

        public VolumeDescriptor Volume { get; private set; }

        public string Path { get; private set; }

        public bool IsDirectory { get; private set; }

        public static MediaPath CreateFromWindowsPath(VolumeDescriptor volume, string folderName, bool isDirectory)
        {
            return new MediaPath(volume, folderName, isDirectory);
        }

        /// <summary>
        /// Same volume and path, ignoring case.
        /// </summary>
        public bool Matches(IMediaPath other)
        {
            return ObjectId(this) == ObjectId(other);
        }

        /// <summary>
        /// The path's thumbnail object id: volume and path, in upper case with '/' separators.
        /// </summary>
        internal static string ObjectId(IMediaPath path)
        {
            return (path.Volume.Serialize() + "|" + path.Path).Replace('\\', '/').ToUpperInvariant();
        }

        internal static bool IsAtOrBelow(IMediaPath path, IMediaPath folder)
        {
            string folderId = ObjectId(folder);
            string pathId = ObjectId(path);
            return pathId == folderId || pathId.StartsWith(folderId + "/", StringComparison.Ordinal);
        }
    }

    public class ThumbnailProviderException : SmmException
    {
    }
}

namespace Nero.Framework.MediaLibrary.Utilities
{
    using System.Collections.Generic;
    using System.Linq;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmContracts;

    public static class MediaPathExtensions
    {
        public static IEnumerable<string> GetObjectIds(this IEnumerable<IMediaPath> paths)
        {
            return paths.Select(MediaPath.ObjectId);
        }
    }
}

namespace Elnolin.Library
{
    /// <summary>
    /// A volume, named by its root folder.
    /// </summary>
    public class VolumeDescriptor
    {
        public VolumeDescriptor(string rootPath)
        {
            this.RootPath = rootPath;
        }

        public string RootPath { get; private set; }

        public static VolumeDescriptor Deserialize(string serialized)
        {
            return new VolumeDescriptor(serialized);
        }

        public string Serialize()
        {
            return this.RootPath;
        }
    }
}

namespace ElnolinExceptions
{
    using System;

    public class SmmException : Exception
    {
    }
}
