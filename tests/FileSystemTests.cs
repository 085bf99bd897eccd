/*
 * Checks the local and generic file systems against real folders built under the test root. It
 * covers folder listing, existence checks, file details and path helpers, and, for the generic
 * one, a listing whose folder is deleted part way through. Host.Folder writes each file with its
 * own name as content, so "a.jpg" is 5 bytes long. Both tests use AssertFiles to check the top
 * folder's two files.
 */
using System;
using System.IO;
using System.Linq;
using Nero.FileScannerLib;
using Xunit;

namespace Elnolin.IndexingManager.Tests
{
    public class FileSystemTests
    {
        /// <summary>
        /// Sorting by ordinal name puts ".h.jpg" before "a.jpg", because '.' comes before 'a'. The
        /// dot-prefixed file must be reported as system or hidden, and a.jpg's size and UTC times
        /// must match what File reads from disk.
        /// </summary>
        private static void AssertFiles(string folder, IDirectoryInfo directory)
        {
            var files = directory.GetFiles().OrderBy(file => file.Name, StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { ".h.jpg", "a.jpg" }, files.Select(file => file.Name));
            Assert.Equal(new[] { true, false }, files.Select(file => file.IsSystemOrHidden));
            Assert.Equal(".jpg", files[1].Extension);
            Assert.Equal(5, files[1].Length);
            Assert.Equal(File.GetLastWriteTimeUtc(folder + "/a.jpg"), files[1].LastWriteTimeUtc);
            Assert.Equal(File.GetCreationTimeUtc(folder + "/a.jpg"), files[1].CreationTimeUtc);
        }

        [Fact]
        public void LocalFileSystemListsEachVisibleFolderBeforeItsSubfolders()
        {
            // ".hid/c.jpg" makes a folder whose name starts with a dot, and "sub/deep/d.mp3" makes
            // a two-level chain. The expected listing leaves out .hid and yields each folder
            // before its child.
            var root = Host.Folder("local", "a.jpg", ".h.jpg", "sub/deep/d.mp3", ".hid/c.jpg");
            var fileSystem = LocalFileSystem.Instance;
            var folders = fileSystem.GetDirectoriesRecursive(new Uri(root)).ToList();
            Assert.Equal(new[] { root, root + "/sub", root + "/sub/deep" }, folders.Select(folder => folder.Uri.LocalPath));
            Assert.Equal("deep", folders[2].Name);
            AssertFiles(root, folders[0]);
            // A listing that starts at the dot folder yields nothing. So does one that starts at
            // the temp path, which IsInSystemFolder below also reports as a system folder.
            Assert.Empty(fileSystem.GetDirectoriesRecursive(new Uri(root + "/.hid")));
            Assert.Empty(fileSystem.GetDirectoriesRecursive(new Uri(Path.GetTempPath())));

            var file = new Uri(root + "/a.jpg");
            Assert.True(fileSystem.FileExists(file) && !fileSystem.FileExists(new Uri(root)));
            Assert.True(fileSystem.DirectoryExists(new Uri(root)) && !fileSystem.DirectoryExists(file));
            Assert.Equal(5, fileSystem.GetFileInfo(file).Length);
            // The parent comes back with a trailing slash, so root/a.jpg gives root/.
            Assert.Equal(new Uri(root + "/"), fileSystem.GetDirectoryName(file));
            Assert.Equal("sub", fileSystem.GetLocalizedFolderName(new Uri(root + "/sub")));
            Assert.True(fileSystem.IsInSystemFolder(new Uri(Path.GetTempPath() + "x")) && !fileSystem.IsInSystemFolder(file));
            Assert.True(fileSystem.IsDriveReady(file));
            // A non-file URI throws ArgumentException instead of returning null or false.
            Assert.Throws<ArgumentException>(() => fileSystem.GetFileInfo(new Uri("http://example.invalid/a.jpg")));
            Assert.Throws<ArgumentNullException>(() => fileSystem.FileExists(null));
        }

        [Fact]
        public void GenericFileSystemReadsTheDiskThroughTheDataServices()
        {
            var root = Host.Folder("generic", "a.jpg", ".h.jpg", "sub/b.png");
            var fileSystem = GenericFileSystem.Instance;
            var folders = fileSystem.GetDirectoriesRecursive(new Uri(root)).ToList();
            // Unlike the local listing, folder paths end in a slash and the subfolder comes before
            // its parent: [root/sub/, root/].
            Assert.Equal(new[] { root + "/sub/", root + "/" }, folders.Select(folder => folder.Uri.LocalPath));
            Assert.Equal("sub", folders[0].Name);
            Assert.Equal("b.png", folders[0].GetFiles().Single().Name);
            AssertFiles(root, folders[1]);
            // A missing start folder gives an empty listing, and GetFileInfo on a missing path
            // returns null rather than throwing.
            Assert.Empty(fileSystem.GetDirectoriesRecursive(new Uri(root + "/missing")));

            var file = new Uri(root + "/a.jpg");
            Assert.True(fileSystem.FileExists(file) && !fileSystem.FileExists(new Uri(root)) && !fileSystem.FileExists(new Uri(root + "/missing")));
            Assert.True(fileSystem.DirectoryExists(new Uri(root)) && !fileSystem.DirectoryExists(file));
            Assert.Null(fileSystem.GetFileInfo(new Uri(root + "/missing")));
            Assert.Equal(new Uri(root + "/"), fileSystem.GetDirectoryName(file));
            Assert.Equal("sub", fileSystem.GetLocalizedFolderName(new Uri(root + "/sub/")));
            Assert.True(fileSystem.IsDriveReady(file));
            // Exists must reflect the disk at the moment it is read. The same info object reports
            // false once the file has been deleted.
            var info = fileSystem.GetFileInfo(file);
            Assert.True(info.Exists);
            File.Delete(file.LocalPath);
            Assert.False(info.Exists);

            // The listing is lazy. After its first item has been taken, the folder is removed, and
            // the rest of the enumeration must finish without throwing within 5000 ms.
            var gone = Host.Folder("generic-gone", "sub/b.png");
            var listing = fileSystem.GetDirectoriesRecursive(new Uri(gone)).GetEnumerator();
            Assert.True(listing.MoveNext());
            Directory.Delete(gone, true);
            Assert.True(System.Threading.Tasks.Task.Run(() => { while (listing.MoveNext()) { } }).Wait(5000));
        }
    }
}
