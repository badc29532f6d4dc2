/*
 * Each test instance starts its own BlobService on a free loopback port, configures two vdirs and
 * creates the docs container most tests begin from, and Dispose stops the service. List clears the
 * shared output so it returns one listing, whose lines give kind, size and name. PutIntoDocs
 * stores blobs straight into the service, bypassing the plug-in, under the hex container name that
 * the plug-in lists back as docs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Tallanor.Plugin;
using Tallanor.Plugins.Storage;
using Tallanor.Plugins.Utils;
using Tallanor.Stubs;
using Xunit;

namespace Tallanor.Tests
{
    /// <summary>
    /// The blob storage plug-in's jobs, through TallanorAzurePlugInFactory as the host creates it,
    /// against the blob service stand-in on a free loopback port.
    /// </summary>
    public class BlobPlugInTests : HostTestsBase, IDisposable
    {
        BlobService m_Service;

        public BlobPlugInTests()
        {
            // Binding port 0 lets the system pick a free port; stopping the listener at once frees
            // it for BlobService to bind.
            TcpListener p_Probe = new TcpListener(IPAddress.Loopback, 0);
            p_Probe.Start();
            int p_Port = ((IPEndPoint)p_Probe.LocalEndpoint).Port;
            p_Probe.Stop();
            m_Service = new BlobService(p_Port, "tallanor");

            string p_Endpoint = "{98E04B7F-8095-484d-A45A-B48EEFF12E7C}=http://127.0.0.1:" + p_Port;
            string p_Account = "{1EE2769E-E92A-448f-B0DA-FFBE946F7782}=tallanor";
            string p_PrimaryKey = "{A4E54D46-595D-4074-AA47-A33BA10DECE0}=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("primary"));
            // [cloud] gets endpoint, account and primary key plus two more entries, one a root
            // folder that GetPhysicalPath uses; [nokey] repeats only the first three.
            Start(new TallanorAzurePlugInFactory(), "[cloud]", p_Endpoint, p_Account, p_PrimaryKey,
                "{6DCA4C0E-6674-4ce9-9DA7-D1913688C4CA}=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("secondary")),
                @"{4A3C8DF8-D2E5-4b99-AF00-63D228FFF86A}=C:\Repo", "[nokey]", p_Endpoint, p_Account, p_PrimaryKey);
            // This is why an empty /cloud listing needs RemoveDirectory first.
            Request(h => h.CreateDirectory("/cloud/docs"));
        }

        public void Dispose()
        {
            m_Service.Dispose();
        }

        string List(string Uri)
        {
            m_Output.GetStringBuilder().Clear();
            Assert.Same(GladResult.Success, Request(h => h.ListDirectory(Uri)));
            return m_Output.ToString();
        }

        void PutIntoDocs(string BlobName, byte[] Data)
        {
            // The container is named by the hex form of docs, 646f6373.
            m_Service.Put(Utilities.HexEncode("docs".ToCharArray()), BlobName, Data);
        }

        GladResult Move(string SrcUri, string DstUri, bool Overwrite = true)
        {
            // Replaced before every move, so an earlier move's vendor data never carries over.
            m_Ctx.VendorData = Program.ListedVendorInfo(m_Factory, SrcUri);
            return Request(h => h.Move(SrcUri, DstUri, Overwrite));
        }

        [Fact]
        public void CreateDirectory_MakesAContainerListedByItsDecodedName()
        {
            // One line only: docs is the sole container, shown decoded rather than by its hex
            // name.
            Assert.Matches(@"^D 0 .* docs\r?\n$", List("/cloud"));
        }

        [Fact]
        public void CreateDirectory_MakesAFolderWhosePlaceholderIsHidden()
        {
            // The folder lists under docs, yet listing it gives nothing, so whatever marks an
            // empty folder is kept out of listings.
            Assert.Same(GladResult.Success, Request(h => h.CreateDirectory("/cloud/docs/folder")));
            Assert.Matches(@"^D 0 .* folder\r?\n$", List("/cloud/docs"));
            Assert.Equal("", List("/cloud/docs/folder"));
        }

        [Fact]
        public void Write_InBlocksThenReadWholeAndAByteRange()
        {
            // Bytes repeat every 251 positions, and no power of two is a multiple of 251, so data
            // shifted by a power-of-two block would not compare equal.
            byte[] p_Data = Enumerable.Range(0, 200000).Select(i => (byte)(i % 251)).ToArray();
            Assert.Same(GladResult.Success, Request(h => Program.Put(h, p_Data, "/cloud/docs/big.bin")));
            // Offset 0 with length 0 reads the whole blob; offset 1000 with length 5000 gives
            // bytes 1000 to 5999.
            Assert.Equal(p_Data, Get("/cloud/docs/big.bin", 0, 0, GladResult.Success));
            Assert.Equal(p_Data.Skip(1000).Take(5000), Get("/cloud/docs/big.bin", 1000, 5000, GladResult.PartialContent));

            // Two halves: the second overflows the 128 KB buffer and holds the file's last bytes.
            Assert.Same(GladResult.Success, Request(h => h.OpenFileForWrite("/cloud/docs/halves.bin", true, 0, 200000).Succeeded
                && h.Write(p_Data, 100000).Succeeded ? h.Write(p_Data.Skip(100000).ToArray(), 100000) : GladResult.Fail));
            Assert.Equal(p_Data, Get("/cloud/docs/halves.bin", 0, 0, GladResult.Success));
        }

        [Fact]
        public void OpenFileForRead_PastTheEndGivesNoEnoughDataWithTheBytesLeft()
        {
            PutIntoDocs("small.bin", new byte[500]);
            // Each request releases its connection at its end, even when nothing was read.
            for (int i = 0; i < 3; i++)
            {
                // 500 bytes from offset 100 leaves 400, short of the 1000 asked, so NoEnoughData
                // carries 400.
                OpenReadResult p_Open = OpenFileForRead("/cloud/docs/small.bin", 100, 1000);
                Assert.Same(GladResult.NoEnoughData, p_Open.Result);
                Assert.Equal(400, p_Open.Size);
            }
        }

        [Fact]
        public void DeleteFile_RemovesTheBlob()
        {
            PutIntoDocs("a.txt", new byte[3]);
            Assert.Same(GladResult.Success, Request(h => h.DeleteFile("/cloud/docs/a.txt")));
            Assert.Equal("", List("/cloud/docs"));
        }

        [Fact]
        public void RemoveDirectory_RemovesAContainer()
        {
            Assert.Same(GladResult.Success, Request(h => h.RemoveDirectory("/cloud/docs")));
            Assert.Equal("", List("/cloud"));
        }

        [Fact]
        public void Move_MovesAFile()
        {
            PutIntoDocs("a.txt", Encoding.UTF8.GetBytes("hello"));
            Assert.Same(GladResult.Success, Move("/cloud/docs/a.txt", "/cloud/docs/b.txt", false));
            Assert.Matches(@"^F 5 .* b\.txt\r?\n$", List("/cloud/docs"));
        }

        [Fact]
        public void Move_RenamesAnEmptyFolderAndAnEmptyContainer()
        {
            Request(h => h.CreateDirectory("/cloud/docs/folder"));
            Assert.Same(GladResult.Success, Move("/cloud/docs/folder", "/cloud/docs/renamed", false));
            Assert.Matches(@"^D 0 .* renamed\r?\n$", List("/cloud/docs"));
            Request(h => h.CreateDirectory("/cloud/docs/other"));
            // Onto an existing folder without overwrite the move fails; Assert.Same needs the
            // shared Fail instance, not a new one from GladResult.Failed.
            Assert.Same(GladResult.Fail, Move("/cloud/docs/other", "/cloud/docs/renamed", false));

            Request(h => h.CreateDirectory("/cloud/empty"));
            // Overwrite defaults to true; the listing must show docs then moved, in that order.
            Assert.Same(GladResult.Success, Move("/cloud/empty", "/cloud/moved"));
            Assert.Matches(@"^D 0 .* docs\r?\nD 0 .* moved\r?\n$", List("/cloud"));
        }

        [Fact]
        public void Move_RefusesAFolderOrContainerThatIsNotEmpty()
        {
            Request(h => h.CreateDirectory("/cloud/docs/parent"));
            Request(h => h.CreateDirectory("/cloud/docs/parent/child"));
            // docs holds parent and parent holds child, so both moves fail.
            Assert.Same(GladResult.Fail, Move("/cloud/docs", "/cloud/moved"));
            Assert.Same(GladResult.Fail, Move("/cloud/docs/parent", "/cloud/docs/moved"));
            // solo exists only through a blob name with a slash, yet it lists as a folder and
            // counts as not empty.
            PutIntoDocs("solo/a.txt", new byte[1]);
            Assert.Same(GladResult.Fail, Move("/cloud/docs/solo", "/cloud/docs/moved"));
            Assert.Matches(@"^D 0 .* parent\r?\nD 0 .* solo\r?\n$", List("/cloud/docs"));
            Assert.Matches(@"^D 0 .* child\r?\n$", List("/cloud/docs/parent"));
        }

        [Fact]
        public void ListDirectory_FollowsTheMarkerAcrossPages()
        {
            for (int i = 0; i < 300; i++)
            {
                PutIntoDocs("f" + i.ToString("000"), new byte[1]);
            }
            // All 300 names arrive in one listing and the session records a single list end.
            Assert.Equal(300, Regex.Matches(List("/cloud/docs"), @"(?m)^F 1 .* f\d{3}\r?$").Count);
            Assert.Equal(1, m_Ctx.DirListEnds);
        }

        [Fact]
        public void GetAzurePlugin_GivesNullForAVDirLackingAKey()
        {
            string p_Account, p_Container, p_Blob, p_PrimaryKey, p_SecondaryKey;
            TallanorAzurePlugInFactory p_Factory = new TallanorAzurePlugInFactory();
            p_Factory.Initialize(m_VDirMgr.VDirList, m_VDirMgr);
            Assert.Null(p_Factory.GetAzurePlugin("/nokey/docs", out p_Account, out p_Container, out p_Blob, out p_PrimaryKey, out p_SecondaryKey));
            Assert.Null(p_Factory.GetAzurePlugin("/nokey/docs", out p_Account, out p_Container, out p_Blob, out p_PrimaryKey, out p_SecondaryKey));
        }

        [Fact]
        public void GetPhysicalPath_MapsUnderTheRootAndRefusesParentSegments()
        {
            TallanorAzurePlugInFactory p_Factory = (TallanorAzurePlugInFactory)m_Factory;
            // The vdir name is dropped and the rest joins the C:\Repo root with backslashes.
            Assert.Equal(@"C:\Repo\a\b.txt", p_Factory.GetPhysicalPath("/cloud/a/b.txt"));
            // A .. segment gives null even though this path would stay under the root.
            Assert.Null(p_Factory.GetPhysicalPath("/cloud/a/../b.txt"));
        }
    }
}
