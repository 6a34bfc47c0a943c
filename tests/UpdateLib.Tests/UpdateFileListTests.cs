/*
 * Covers UpdateLib.UpdateFileList and UpdateFileEntry against real files in fresh temporary
 * folders. One test publishes entries with UpdateFileVersion, reloads, removes and saves. Another
 * builds a list whose entries are missing, mismatched or versioned, and asserts which ones
 * CheckFiles reports. The last drives UpdateFileEntry.Update directly, for a text file and for a
 * copy of the library assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MiscLib.Encryption;
using UpdateLib;
using Xunit;

namespace UpdateLib.Tests
{
    public class UpdateFileListTests
    {
        [Fact]
        public void PublishRoundTrip()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(dir, "sub/b.txt"), "world!");
            string listPath = Path.Combine(dir, "files.xml");
            // The list starts empty, so the calls below must add entries, not only update them.
            File.WriteAllText(listPath, "<FileListDetails />");

            Assert.True(UpdateFileList.UpdateFileVersion(listPath, "a.txt", new Version(1, 2, 3, 4)));
            Assert.True(UpdateFileList.UpdateFileVersion(listPath, "sub/b.txt", new Version(2, 0, 0, 0)));
            // A path with no file behind it returns false.
            Assert.False(UpdateFileList.UpdateFileVersion(listPath, "missing.txt", new Version(1, 0)));

            UpdateFileList list = new UpdateFileList(listPath);
            Assert.Equal(2, list.Count);
            UpdateFileEntry a = list.FindEntry("a.txt");
            // Hash and size come from the file on disk, five bytes here, while the version is the
            // one passed in.
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", a.MD5hash);
            Assert.Equal(5, a.Size);
            Assert.Equal(new Version(1, 2, 3, 4), a.Version);
            // Names are stored with the forward slash exactly as passed, and "world!" gives a size
            // of 6.
            Assert.Equal(new Version(2, 0, 0, 0), list.FindEntry("sub/b.txt").Version);
            Assert.Equal(6, list.FindEntry("sub/b.txt").Size);

            list.Remove(a);
            string otherPath = Path.Combine(dir, "other.xml");
            list.Save(otherPath);
            // Save writes only the in-memory list to the new path. The next line shows the
            // original file still has both entries.
            Assert.Equal(new[] { "sub/b.txt" }, new UpdateFileList(otherPath).Select(e => e.FileName));
            Assert.Equal(2, new UpdateFileList(listPath).Count);

            Assert.True(UpdateFileList.RemoveFile(listPath, "sub/b.txt"));
            // A second removal of the same name finds nothing and returns false.
            Assert.False(UpdateFileList.RemoveFile(listPath, "sub/b.txt"));
            Assert.Equal("a.txt", new UpdateFileList(listPath)[0].FileName);
        }

        [Fact]
        public void CheckFilesListsMissingChangedAndNewerFiles()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(dir, "plain.txt"), "local");
            // The library assembly is copied because it carries an embedded file version, unlike
            // the plain text file.
            string assembly = typeof(UpdateFileList).Assembly.Location;
            File.Copy(assembly, Path.Combine(dir, "same.dll"));
            File.Copy(assembly, Path.Combine(dir, "newer.dll"));
            Version embedded = new Version(FileVersionInfo.GetVersionInfo(assembly).FileVersion);
            string md5 = MD5.ComputeFromFile(assembly);
            string listPath = Path.Combine(dir, "updater.xml");
            // plain.txt lists a hash that does not match its content "local" and has an empty
            // version.
            File.WriteAllText(listPath,
                "<FileListDetails>" +
                "<File FilePath=\"missing.txt\" FileSize=\"1\" FileMD5=\"00\" FileVersion=\"1.0.0.0\" />" +
                "<File FilePath=\"plain.txt\" FileSize=\"5\" FileMD5=\"5d41402abc4b2a76b9719d911017c592\" FileVersion=\"\" />" +
                "<File FilePath=\"same.dll\" FileSize=\"1\" FileMD5=\"" + md5 + "\" FileVersion=\"" + embedded + "\" />" +
                "<File FilePath=\"newer.dll\" FileSize=\"1\" FileMD5=\"" + md5 + "\" FileVersion=\"" +
                new Version(embedded.Major, embedded.Minor, embedded.Build, embedded.Revision + 1) + "\" />" +
                "</FileListDetails>");

            // Loaded from the path alone, CheckFiles reports, in list order, only the missing file
            // and the dll whose listed version is above the embedded one. The hash-mismatched
            // plain.txt and the identical same.dll are left out.
            Assert.Equal(new[] { "missing.txt", "newer.dll" },
                new UpdateFileList(listPath).CheckFiles().Select(e => e.FileName));
            // An explicit null second argument makes the hash mismatch of plain.txt count as well.
            Assert.Equal(new[] { "missing.txt", "plain.txt", "newer.dll" },
                new UpdateFileList(listPath, null).CheckFiles().Select(e => e.FileName));
            // With inline XML, plain.txt carries its true hash and drops out, and only the absent
            // extra.txt is reported.
            Assert.Equal(new[] { "extra.txt" },
                new UpdateFileList(listPath,
                    "<FileListDetails>" +
                    "<File FilePath=\"plain.txt\" FileSize=\"5\" FileMD5=\"" + MD5.ComputeFromFile(Path.Combine(dir, "plain.txt")) + "\" FileVersion=\"\" />" +
                    "<File FilePath=\"extra.txt\" FileSize=\"1\" FileMD5=\"00\" FileVersion=\"\" />" +
                    "</FileListDetails>").CheckFiles().Select(e => e.FileName));
        }

        [Fact]
        public void EntryUpdateDescribesFile()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            File.Copy(typeof(UpdateFileList).Assembly.Location, Path.Combine(dir, "lib.dll"));

            UpdateFileEntry entry = new UpdateFileEntry();
            entry.FileName = "a.txt";
            Assert.True(entry.Update(dir));
            Assert.Equal(new Version(0, 0, 0, 2), entry.Version);
            Assert.False(entry.VersionEmbedded);
            // A second Update over unchanged content keeps 0.0.0.2.
            Assert.True(entry.Update(dir));
            Assert.Equal(new Version(0, 0, 0, 2), entry.Version);
            // ToString joins name, version, hash and size, and ends with an empty CurrVer.
            Assert.Equal("FN=a.txt Ver=0.0.0.2 MD5=5d41402abc4b2a76b9719d911017c592 Size=5 CurrVer=", entry.ToString());

            entry.Version = new Version(1, 0);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "changed");
            Assert.True(entry.Update(dir));
            Assert.Equal(new Version(1, 0, 0, 1), entry.Version);

            entry.FileName = "lib.dll";
            Assert.True(entry.Update(dir));
            Assert.True(entry.VersionEmbedded);
            // For the assembly copy the version is taken from the embedded file version and
            // VersionEmbedded turns true.
            Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(UpdateFileList).Assembly.Location).FileVersion, entry.Version.ToString());

            entry.FileName = "missing.txt";
            // Update returns false when the named file is absent.
            Assert.False(entry.Update(dir));
        }
    }
}
