// Stand-in for the host program's plug-in contract, which can't be had here: only the members
// that the plug-ins call.
using System;
using System.IO;

namespace Tallanor.Plugin
{
    public class GladNodeInfo
    {
        public GladNodeInfo(string Name)
        {
            this.Name = Name;
        }

        public GladNodeInfo(DirectoryInfo Dir) : this((FileSystemInfo)Dir)
        {
        }

        public GladNodeInfo(FileInfo File) : this((FileSystemInfo)File)
        {
        }

        GladNodeInfo(FileSystemInfo Info) : this(Info.Name)
        {
            Attributes = Info.Attributes;
            LastWriteTimeUtc = Info.LastWriteTimeUtc;
        }

        public string Name { get; set; }

        public FileAttributes Attributes { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }
    }
}
