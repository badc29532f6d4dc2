// Stand-in for the host program, which can't be had here: the session context that a request
// handler reports its listings, read data and completed operations to.
using System.Collections.Generic;
using System.IO;
using Tallanor.Plugin;

namespace Tallanor.Stubs
{
    public class SessionCtx : IStorageSessionCtx
    {
        public SessionCtx(TextWriter Output)
        {
            this.Output = Output;
            VendorInfo = new Dictionary<string, byte[]>();
        }

        public TextWriter Output { get; private set; }

        /// <summary>
        /// Where OnReadData appends what a read delivers.
        /// </summary>
        public Stream ReadTarget { get; set; }

        /// <summary>
        /// The vendor info of each listed item, by name, as the host caches it.
        /// </summary>
        public Dictionary<string, byte[]> VendorInfo { get; private set; }

        public byte[] VendorData { get; set; }

        public void AddDirectoryItem(GladNodeInfo Info, ulong Size, byte[] VendorInfo)
        {
            string p_Kind = (Info.Attributes & FileAttributes.Directory) == FileAttributes.Directory ? "D" : "F";
            Output.WriteLine("{0} {1} {2:yyyy-MM-dd HH:mm:ss} {3}", p_Kind, Size, Info.LastWriteTimeUtc, Info.Name);
            this.VendorInfo[Info.Name] = VendorInfo;
        }

        /// <summary>
        /// How many listings have ended.
        /// </summary>
        public int DirListEnds { get; private set; }

        public void EndDirList()
        {
            DirListEnds++;
        }

        public GladResult OnReadData(byte[] Data, uint DataSize)
        {
            ReadTarget.Write(Data, 0, (int)DataSize);
            return GladResult.Success;
        }

        public void OnOperationComplete(GladResult Result, object Data)
        {
            Output.WriteLine("OnOperationComplete: " + Result);
        }
    }
}
