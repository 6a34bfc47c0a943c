/*
 * Round-trips an XML file list through the MiscLib.Update API in one temporary folder. A stale
 * entry is refreshed by UpdateFileVersion, then read back. CheckFiles is tried on the loaded list
 * and on a list built from inline XML. Removing an entry is checked both through Save to another
 * file and through RemoveFile on the original.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MiscLib.Update.Tests
{
    public class MiscLibUpdateFileListTests
    {
        [Fact]
        public void PublishRoundTrip()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            string listPath = Path.Combine(dir, "files.xml");
            // The entry starts with a wrong size and hash, so the asserts below show
            // UpdateFileVersion replacing them with the real values.
            File.WriteAllText(listPath, "<FileListDetails><File FilePath=\"a.txt\" FileSize=\"1\" FileMD5=\"00\" FileVersion=\"1.0\" /></FileListDetails>");

            Assert.True(UpdateFileList.UpdateFileVersion(listPath, "a.txt", new Version(1, 2, 3, 4)));
            UpdateFileList list = new UpdateFileList(listPath);
            UpdateFileEntry a = list.FindEntry("a.txt");
            Assert.Equal("5d41402abc4b2a76b9719d911017c592", a.MD5Hash);
            Assert.Equal(5, a.Size);
            Assert.Equal(new Version(1, 2, 3, 4), a.Version);
            // The refreshed entry matches the file on disk, so nothing is reported.
            Assert.Empty(list.CheckFiles());
            // Here the second argument supplies the XML, and only b.txt, which does not exist in
            // the folder, is reported.
            Assert.Equal(new[] { "b.txt" }, new UpdateFileList(listPath,
                "<FileListDetails>" +
                "<File FilePath=\"a.txt\" FileSize=\"5\" FileMD5=\"5d41402abc4b2a76b9719d911017c592\" FileVersion=\"\" />" +
                "<File FilePath=\"b.txt\" FileSize=\"1\" FileMD5=\"00\" FileVersion=\"\" />" +
                "</FileListDetails>").CheckFiles().Select(e => e.FileName));

            list.Remove(a);
            list.Save(Path.Combine(dir, "other.xml"));
            // Save wrote only what remained after Remove, so the new file holds no entries.
            Assert.Equal(0, new UpdateFileList(Path.Combine(dir, "other.xml")).Count);
            Assert.True(UpdateFileList.RemoveFile(listPath, "a.txt"));
            Assert.Equal(0, new UpdateFileList(listPath).Count);
        }
    }
}
