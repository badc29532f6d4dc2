// Stand-in for the host program's plug-in contract, which can't be had here: only the members
// that the plug-ins call, with the plug-ins' own signatures.
using System.Collections;

namespace Tallanor.Plugin
{
    /// <summary>
    /// Only signatures: a module hands out a factory, whose CreateNewRequestHandler takes a session
    /// context, and that context takes directory items, read data and completion results.
    /// </summary>
    public interface IStoragePluginModule
    {
        IStoragePluginFactory GetStoragePluginFactory();
        string PluginFQDN { get; }
        string PluginDescription { get; }
    }

    public interface IStoragePluginFactory
    {
        object CreateNewRequestHandler(IStorageSessionCtx Ctx);
        GladResult Initialize(ArrayList VDirList, IVirtualDirectoryMgr VDirMgr);
        GladResult OnConfigChange(ArrayList VDirList);
        string ProviderId { get; }
        GladVDirStatus GetVDirStatus(string VDirName);
    }

    public interface IStoragePluginRequestHandler
    {
        GladResult BeginRequest();
        GladResult EndRequest();
        GladResult ListDirectory(string Uri);
        GladResult CreateDirectory(string Uri);
        GladResult RemoveDirectory(string Uri);
        GladResult DeleteFile(string Uri);
        GladResult Move(string SrcUri, string DstUri, bool Overwrite);
        GladResult OpenFileForWrite(string Uri, bool Overwrite, uint Offset, uint Length);
        GladResult Write(byte[] Data, uint DataSize);
        GladResult CloseWrite();
        OpenReadResult OpenFileForRead(string Uri, uint Offset, uint Length);
        GladResult Read();
        GladResult DefCmdHandler(PluginCmd Cmd);
    }

    public interface IStoragePluginInterfaceExt
    {
        TallanorLockResult Lock(string Uri);
        GladResult Unlock(string Uri, string LockId);
        TallanorLockResult LockRange(string Uri, ulong Begin, uint Length);
    }

    public interface IStorageSessionCtx
    {
        void AddDirectoryItem(GladNodeInfo Info, ulong Size, byte[] VendorInfo);
        void EndDirList();
        GladResult OnReadData(byte[] Data, uint DataSize);
        void OnOperationComplete(GladResult Result, object Data);
        byte[] VendorData { get; }
    }

    public interface IVirtualDirectoryMgr
    {
        IVirtualDirectory GetVirtualDirectory(string Name);
    }

    public interface IVirtualDirectory
    {
        string GetSafeCardFieldValue(string FieldId);
    }
}
