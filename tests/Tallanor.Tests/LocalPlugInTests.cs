/*
 * Runs the local file-system plug-in's jobs through the factory StoragePluginModule hands out,
 * with a fresh temporary folder per test instance as the root of [files], checking outcomes both
 * through the plug-in and on disk. The folder is created before Start and deleted with its
 * contents in Dispose; [nofolder] has no entries.
 */
using System;
using System.IO;
using System.Linq;
using Tallanor.Plugin;
using Tallanor.Stubs;
using Xunit;

namespace Tallanor.Tests
{
    /// <summary>
    /// The local file system plug-in's jobs, through StoragePluginModule as the host loads it.
    /// </summary>
    public class LocalPlugInTests : HostTestsBase, IDisposable
    {
        /// <summary>
        /// A GUID in N form names a new folder for each test instance, so tests never see each
        /// other's files.
        /// </summary>
        string m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public LocalPlugInTests()
        {
            Directory.CreateDirectory(m_Folder);
            Start(new StoragePluginModule().GetStoragePluginFactory(), "[files]", "{4A3C8DF8-D2E5-4b99-AF00-63D228FFF86A}=" + m_Folder, "[nofolder]");
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        string InFolder(string Name)
        {
            return Path.Combine(m_Folder, Name);
        }

        [Fact]
        public void ListDirectory_ShowsFilesWithTheirSizesAndFolders()
        {
            File.WriteAllText(InFolder("a.txt"), "hello");
            Directory.CreateDirectory(InFolder("sub"));
            Assert.Same(GladResult.Success, Request(h => h.ListDirectory("/files")));
            // (?m) lets ^ and $ match at each line, so entries are found in any order.
            Assert.Matches(@"(?m)^F 5 .* a\.txt\r?$", m_Output.ToString());
            Assert.Matches(@"(?m)^D 0 .* sub\r?$", m_Output.ToString());
        }

        [Fact]
        public void CreateDirectory_ThenRemoveDirectory()
        {
            Assert.Same(GladResult.Success, Request(h => h.CreateDirectory("/files/new")));
            Assert.True(Directory.Exists(InFolder("new")));
            Assert.Same(GladResult.Success, Request(h => h.RemoveDirectory("/files/new")));
            Assert.False(Directory.Exists(InFolder("new")));
        }

        [Fact]
        public void DeleteFile_RemovesTheFile()
        {
            File.WriteAllText(InFolder("a.txt"), "hello");
            Assert.Same(GladResult.Success, Request(h => h.DeleteFile("/files/a.txt")));
            Assert.False(File.Exists(InFolder("a.txt")));
        }

        [Fact]
        public void Move_RenamesAFile()
        {
            File.WriteAllText(InFolder("a.txt"), "hello");
            Assert.Same(GladResult.Success, Request(h => h.Move("/files/a.txt", "/files/b.txt", false)));
            Assert.False(File.Exists(InFolder("a.txt")));
            Assert.Equal("hello", File.ReadAllText(InFolder("b.txt")));

            File.WriteAllText(InFolder("c.txt"), "other");
            // With overwrite true the move replaces the b.txt the first move made.
            Assert.Same(GladResult.Success, Request(h => h.Move("/files/c.txt", "/files/b.txt", true)));
            Assert.Equal("other", File.ReadAllText(InFolder("b.txt")));
        }

        [Fact]
        public void Write_ThenReadWholeAndAByteRange()
        {
            byte[] p_Data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            Assert.Same(GladResult.Success, Request(h => Program.Put(h, p_Data, "/files/w.bin")));
            Assert.Equal(p_Data, File.ReadAllBytes(InFolder("w.bin")));
            Assert.Equal(p_Data, Get("/files/w.bin", 0, 0, GladResult.Success));
            Assert.Equal(p_Data.Skip(1000).Take(5000), Get("/files/w.bin", 1000, 5000, GladResult.PartialContent));

            // Putting 2 bytes over the 20000-byte file leaves just those 2, so a put cuts the old
            // file rather than writing over its start.
            Assert.Same(GladResult.Success, Request(h => Program.Put(h, new byte[] { 1, 2 }, "/files/w.bin")));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(InFolder("w.bin")));
        }

        [Fact]
        public void OpenFileForRead_PastTheEndGivesNoEnoughDataWithTheBytesLeft()
        {
            File.WriteAllText(InFolder("a.txt"), "hello");
            // hello is 5 bytes; from offset 3 only 2 of the 10 asked remain, so NoEnoughData
            // carries 2.
            OpenReadResult p_Open = OpenFileForRead("/files/a.txt", 3, 10);
            Assert.Same(GladResult.NoEnoughData, p_Open.Result);
            Assert.Equal(2, p_Open.Size);

            // Past 4 GB: the range is measured against the whole length.
            using (FileStream p_Big = File.Create(InFolder("big.bin")))
            {
                // 4 GiB plus 10 is 4294967306 bytes; cut to 32 bits that would be 10, less than
                // offset 100, and PartialContent could not follow.
                p_Big.SetLength(4L * 1024 * 1024 * 1024 + 10);
            }
            Assert.Same(GladResult.PartialContent, OpenFileForRead("/files/big.bin", 100, 10).Result);
        }

        [Fact]
        public void OpenFileForRead_FailsOutsideAVDirsFolder()
        {
            File.WriteAllText(InFolder("a.txt"), "hello");
            // [nofolder] has no root entry and no vdir is named unknown.
            Assert.Same(GladResult.Fail, OpenFileForRead("/nofolder/a.txt", 0, 0).Result);
            Assert.Same(GladResult.Fail, OpenFileForRead("/unknown/a.txt", 0, 0).Result);
            // This path climbs out and back into the same folder, naming the real a.txt, yet the
            // .. segment makes it fail.
            Assert.Same(GladResult.Fail, OpenFileForRead("/files/../" + Path.GetFileName(m_Folder) + "/a.txt", 0, 0).Result);
        }
    }
}
