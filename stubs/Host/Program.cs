// Stand-in for the host program, which can't be had here: it loads a storage plug-in, hands it
// the virtual directories of an ini file and runs one request through a request handler.
using System;
using System.IO;
using System.Linq;
using Tallanor.Plugin;
using Tallanor.Plugins.Storage;

namespace Tallanor.Stubs
{
    public static class Program
    {
        const int m_ChunkSize = 8192;

        public static int Main(string[] Args)
        {
            if (Args.Length < 4)
            {
                Console.WriteLine("Usage: Host.exe <vdirs.ini> <local|azure> <command> [args]");
                Console.WriteLine("Commands: ls URI | mkdir URI | rmdir URI | rm URI | mv SRC DST [overwrite] | put LOCALFILE URI");
                Console.WriteLine("  | get URI LOCALFILE [OFFSET LENGTH] | lock URI | unlock URI LOCKID | lockrange URI BEGIN LENGTH | status VDIR");
                return 2;
            }

            VirtualDirectoryMgr p_VDirMgr = new VirtualDirectoryMgr(File.ReadAllLines(Args[0]));
            StoragePluginModule p_Module = null;
            IStoragePluginFactory p_Factory;
            if (Args[1] == "local")
            {
                p_Module = new StoragePluginModule();
                p_Factory = p_Module.GetStoragePluginFactory();
            }
            else
                p_Factory = new TallanorAzurePlugInFactory();
            p_Factory.Initialize(p_VDirMgr.VDirList, p_VDirMgr);

            try
            {
                return Run(p_Module, p_Factory, Args[2], Args.Skip(3).ToArray());
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                return 1;
            }
        }

        static int Run(StoragePluginModule Module, IStoragePluginFactory Factory, string Command, string[] a)
        {
            SessionCtx p_Ctx = new SessionCtx(Console.Out);
            GladResult p_Result;
            switch (Command)
            {
                case "ls":
                    p_Result = Request(Factory, p_Ctx, h => h.ListDirectory(a[0]));
                    break;
                case "mkdir":
                    p_Result = Request(Factory, p_Ctx, h => h.CreateDirectory(a[0]));
                    break;
                case "rmdir":
                    p_Result = Request(Factory, p_Ctx, h => h.RemoveDirectory(a[0]));
                    break;
                case "rm":
                    p_Result = Request(Factory, p_Ctx, h => h.DeleteFile(a[0]));
                    break;
                case "mv":
                    p_Ctx.VendorData = ListedVendorInfo(Factory, a[0]);
                    p_Result = Request(Factory, p_Ctx, h => h.Move(a[0], a[1], a.Length > 2 && a[2] == "overwrite"));
                    break;
                case "put":
                    p_Result = Request(Factory, p_Ctx, h => Put(h, File.ReadAllBytes(a[0]), a[1]));
                    break;
                case "get":
                    using (FileStream p_Out = File.Create(a[1]))
                    {
                        p_Ctx.ReadTarget = p_Out;
                        uint p_Offset = a.Length > 3 ? uint.Parse(a[2]) : 0;
                        uint p_Length = a.Length > 3 ? uint.Parse(a[3]) : 0;
                        p_Result = Request(Factory, p_Ctx, h => Get(h, a[0], p_Offset, p_Length));
                    }
                    break;
                case "lock":
                    p_Result = Request(Factory, p_Ctx, h => Print(Ext(h).Lock(a[0])));
                    break;
                case "unlock":
                    p_Result = Request(Factory, p_Ctx, h => Ext(h).Unlock(a[0], a[1]));
                    break;
                case "lockrange":
                    p_Result = Request(Factory, p_Ctx, h => Print(Ext(h).LockRange(a[0], ulong.Parse(a[1]), uint.Parse(a[2]))));
                    break;
                case "status":
                    Console.WriteLine("ProviderId: " + Factory.ProviderId);
                    Console.WriteLine("Status: " + Factory.GetVDirStatus(a[0]));
                    if (Module != null)
                    {
                        Console.WriteLine("Description: " + Module.PluginDescription);
                        Console.WriteLine("FQDN: " + Module.PluginFQDN);
                    }
                    return 0;
                default:
                    Console.WriteLine("Unknown command " + Command);
                    return 2;
            }

            Console.WriteLine(Command + ": " + p_Result);
            bool p_Ok = p_Result.Succeeded || p_Result.ResultCode == GladResult.PartialContent.ResultCode
                || p_Result.ResultCode == GladResult.NoEnoughData.ResultCode;
            return p_Ok ? 0 : 1;
        }

        /// <summary>
        /// One request on a new handler: BeginRequest, the call, EndRequest.
        /// </summary>
        public static GladResult Request(IStoragePluginFactory Factory, SessionCtx Ctx, Func<IStoragePluginRequestHandler, GladResult> Call)
        {
            IStoragePluginRequestHandler p_Handler = (IStoragePluginRequestHandler)Factory.CreateNewRequestHandler(Ctx);
            p_Handler.BeginRequest();
            GladResult p_Result = Call(p_Handler);
            p_Handler.EndRequest();
            return p_Result;
        }

        /// <summary>
        /// The vendor info that a listing of the parent folder gives the item, as the host caches it.
        /// </summary>
        public static byte[] ListedVendorInfo(IStoragePluginFactory Factory, string Uri)
        {
            SessionCtx p_ListCtx = new SessionCtx(TextWriter.Null);
            int p_Slash = Uri.LastIndexOf('/');
            Request(Factory, p_ListCtx, h => h.ListDirectory(Uri.Substring(0, p_Slash)));
            byte[] p_VendorInfo;
            p_ListCtx.VendorInfo.TryGetValue(Uri.Substring(p_Slash + 1), out p_VendorInfo);
            return p_VendorInfo;
        }

        /// <summary>
        /// OpenFileForWrite with the whole length, Write in chunks (one empty Write for no data),
        /// then CloseWrite.
        /// </summary>
        public static GladResult Put(IStoragePluginRequestHandler Handler, byte[] Data, string Uri)
        {
            GladResult p_Result = Handler.OpenFileForWrite(Uri, true, 0, (uint)Data.Length);
            byte[] p_Chunk = new byte[m_ChunkSize];
            for (int p_Pos = 0; p_Result.Succeeded && (p_Pos < Data.Length || p_Pos == 0); p_Pos += m_ChunkSize)
            {
                int p_Size = Math.Min(m_ChunkSize, Data.Length - p_Pos);
                Buffer.BlockCopy(Data, p_Pos, p_Chunk, 0, p_Size);
                p_Result = Handler.Write(p_Chunk, (uint)p_Size);
            }
            return p_Result.Succeeded ? Handler.CloseWrite() : p_Result;
        }

        /// <summary>
        /// OpenFileForRead, then Read when it answered Success or PartialContent.
        /// </summary>
        public static GladResult Get(IStoragePluginRequestHandler Handler, string Uri, uint Offset, uint Length)
        {
            OpenReadResult p_Open = Handler.OpenFileForRead(Uri, Offset, Length);
            Console.WriteLine("OpenFileForRead: " + p_Open.Result + ", size " + p_Open.Size);
            if (!p_Open.Result.Succeeded && p_Open.Result.ResultCode != GladResult.PartialContent.ResultCode)
                return p_Open.Result;

            GladResult p_Read = Handler.Read();
            return p_Read.Succeeded ? p_Open.Result : p_Read;
        }

        static IStoragePluginInterfaceExt Ext(IStoragePluginRequestHandler Handler)
        {
            IStoragePluginInterfaceExt p_Ext = Handler as IStoragePluginInterfaceExt;
            if (p_Ext == null)
                throw new NotSupportedException("The plug-in takes no lock requests");
            return p_Ext;
        }

        static GladResult Print(TallanorLockResult Result)
        {
            Console.WriteLine("LockId: " + Result.LockId);
            return Result.Result;
        }
    }
}
