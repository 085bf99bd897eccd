// Stand-in for the NMDataServices and NMCoFoundation COM servers: their interop interfaces, and an access factory
// that serves the local disk at a URI's local path through COM objects that Marshal.ReleaseComObject accepts.
namespace NMDataServicesLib
{
    using System.Runtime.InteropServices;
    using NMCoFoundationLib;

    [StructLayout(LayoutKind.Sequential)]
    public struct NMDSInt64
    {
        public int lLow;
        public int lHigh;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NMDSTimeStamp
    {
        public int lLow;
        public int lHigh;
    }

    [ComImport, Guid("00bc2329-cda0-4d96-9205-6e5a215b8510"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INMDSDirectory
    {
        INMCFStringEnumerator EnumChildrenIds(int flags);
    }

    [ComImport, Guid("28277f81-d601-4809-b6a3-a1980edf7f9c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INMDSDirEntryBasicInfo
    {
        /// <summary>
        /// 0x2 directory, 0x8 hidden, 0x10 system.
        /// </summary>
        int GetAttributes();

        NMDSInt64 GetFileSize();

        void GetFileTimes(out NMDSTimeStamp creationTime, out NMDSTimeStamp modificationTime, out NMDSTimeStamp accessTime);
    }

    [ComImport, Guid("f2e19a3e-7da7-4ff1-a9a4-fca5807a7b24"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INMDSDirEntrySourceInfo
    {
        string GetUri();
    }
}

namespace NMCoFoundationLib
{
    using System.Runtime.InteropServices;

    [ComImport, Guid("f7fa97f5-735e-4379-a0b7-568dd3b7a6f7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INMCFStringEnumerator
    {
        bool MoveNext();

        string GetCurrent();
    }
}

namespace Nero.Framework.SmmBasics
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using NMCoFoundationLib;
    using NMDataServicesLib;

    public static class UriAccessFactory
    {
        /// <summary>
        /// The entry at the URI's local path, or null where nothing is there.
        /// </summary>
        public static T OpenUriAs<T>(Uri uri)
            where T : class
        {
            return File.Exists(uri.LocalPath) || Directory.Exists(uri.LocalPath) ? (T)(object)new DiskEntry(uri.LocalPath) : null;
        }

        /// <summary>
        /// The child entry of that id (a name), or the directory itself for a null id; an unknown id throws.
        /// </summary>
        public static T GetAccessorForId<T>(INMDSDirectory directory, string id)
            where T : class
        {
            string path = id == null ? ((DiskEntry)directory).Path : System.IO.Path.Combine(((DiskEntry)directory).Path, id);
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                throw new FileNotFoundException("No entry of that id.", path);
            }

            return (T)(object)new DiskEntry(path);
        }
    }

    /// <summary>
    /// Base of the stand-in's COM objects: creating a class derived from it, whose static constructor registers the
    /// callback below, makes a COM object, as the servers hand out.
    /// </summary>
    [ComImport, Guid("7193f83e-bf0b-4434-8b26-cfdcd482411b")]
    public class DiskComObject
    {
    }

    internal class DiskEntry : DiskComObject, INMDSDirectory, INMDSDirEntryBasicInfo, INMDSDirEntrySourceInfo
    {
        static DiskEntry()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(unused => Marshal.GetIUnknownForObject(new object()));
        }

        public DiskEntry(string path)
        {
            this.Path = path;
        }

        public string Path { get; private set; }

        public INMCFStringEnumerator EnumChildrenIds(int flags)
        {
            return new ChildEnumerator(this.Path, Directory.GetFileSystemEntries(this.Path).Select(System.IO.Path.GetFileName).ToArray());
        }

        public int GetAttributes()
        {
            var attributes = File.GetAttributes(this.Path);
            return ((attributes & FileAttributes.Directory) != 0 ? 0x2 : 0)
                | ((attributes & FileAttributes.Hidden) != 0 ? 0x8 : 0)
                | ((attributes & FileAttributes.System) != 0 ? 0x10 : 0);
        }

        public NMDSInt64 GetFileSize()
        {
            long length = File.Exists(this.Path) ? new FileInfo(this.Path).Length : 0;
            return new NMDSInt64 { lLow = (int)length, lHigh = (int)(length >> 32) };
        }

        public void GetFileTimes(out NMDSTimeStamp creationTime, out NMDSTimeStamp modificationTime, out NMDSTimeStamp accessTime)
        {
            creationTime = ToTimeStamp(File.GetCreationTimeUtc(this.Path));
            modificationTime = ToTimeStamp(File.GetLastWriteTimeUtc(this.Path));
            accessTime = ToTimeStamp(File.GetLastAccessTimeUtc(this.Path));
        }

        public string GetUri()
        {
            return new Uri(new Uri("file:///"), this.Path).AbsoluteUri;
        }

        private static NMDSTimeStamp ToTimeStamp(DateTime time)
        {
            long fileTime = time.ToFileTimeUtc();
            return new NMDSTimeStamp { lLow = (int)fileTime, lHigh = (int)(fileTime >> 32) };
        }
    }

    /// <summary>
    /// The names in a folder when it was opened; moving on fails once the folder is gone, as when a device is removed.
    /// </summary>
    internal class ChildEnumerator : DiskComObject, INMCFStringEnumerator
    {
        private readonly string path;
        private readonly string[] names;
        private int index = -1;

        static ChildEnumerator()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(unused => Marshal.GetIUnknownForObject(new object()));
        }

        public ChildEnumerator(string path, string[] names)
        {
            this.path = path;
            this.names = names;
        }

        public bool MoveNext()
        {
            if (!Directory.Exists(this.path))
            {
                throw new DirectoryNotFoundException("The folder is gone: " + this.path);
            }

            return ++this.index < this.names.Length;
        }

        public string GetCurrent()
        {
            return this.names[this.index];
        }
    }
}
