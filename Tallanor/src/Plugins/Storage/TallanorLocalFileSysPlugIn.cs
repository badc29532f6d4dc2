/*
 * Serves storage requests for one session by mapping virtual URIs to local paths through the
 * factory and acting on them with System.IO. The factory creates one handler per session context,
 * and each handler keeps that context, the factory, one FileStream and a byte count as state
 * shared between calls. Reads go OpenFileForRead, which opens, seeks and sets the count, then
 * Read, which streams the bytes back through the context in chunks. Writes go OpenFileForWrite,
 * then any number of Write calls, then CloseWrite. EndRequest closes any open stream and drops the
 * context and factory, so the handler is done after it.
 */
using System;
using System.IO;
using Tallanor.Plugin;

namespace Tallanor.Plugins.Storage
{
   /*
    * 
    * A simple plug-in that reveals the capability of
    * "Using local file system as tallanor storage"
    * There are some implementation rules:
    * 1. ListDirectory is supposed to pass back a list of FileInfo and DirInfo
    * 2. Read method is supposed to be called immediately after the OpenFileForRead call
    * 3. Write method is supposed to be called immediately after the OpenFileForWrite call
    */
    class TallanorLocalFileSysPlugIn : IStoragePluginRequestHandler, IStoragePluginInterfaceExt
    {
        /// <summary>
        /// Largest chunk that Read hands to the context per call; a 20000-byte range goes out as
        /// 8192, 8192 and 3616 bytes.
        /// </summary>
        const int   m_BufferSize = 8192;

        IStorageSessionCtx m_Context;
        /// <summary>
        /// Resolves URIs to local paths; EndRequest clears it along with the context.
        /// </summary>
        TallanorLocalFileSysPlugInFactory    m_Factory;

        /// <summary>
        /// Set by OpenFileForRead or OpenFileForWrite and used by the Read or Write calls that
        /// follow.
        /// </summary>
        FileStream  m_FileStream;

        /// <summary>
        /// Bytes that Read will deliver: the whole file length, or the requested Length for a
        /// ranged open.
        /// </summary>
        long m_Length;

        public TallanorLocalFileSysPlugIn(IStorageSessionCtx Context, TallanorLocalFileSysPlugInFactory Factory)
        {
            m_Context = Context;
            m_Factory = Factory;
        }

        #region IStoragePluginRequestHandler Members

        /*
         * BeginRequest is simple
         */
        public GladResult BeginRequest()
        {

            return GladResult.Success;
        }

        /*
         * EndRequest is cleanup everything
         */
        public GladResult EndRequest()
        {
            // Close is skipped when no file was opened; the fields are then cleared so the handler
            // keeps nothing from this session.
            if (m_FileStream != null)
                m_FileStream.Close();

            m_Context = null;
            m_Factory = null;
            m_FileStream = null;
            
            return GladResult.Success;
       }

        public GladResult ListDirectory(string Uri)
        {
            try
            {
                // A null path (unknown vdir, no mapped folder, or a '..' segment) makes the
                // DirectoryInfo constructor throw, and the catch turns that into an exception
                // result.
                string p_Path = m_Factory.GetPhysicalPath(Uri);

                DirectoryInfo p_Dir = new DirectoryInfo(p_Path);
                FileSystemInfo[] p_ChildNodes = p_Dir.GetFileSystemInfos();
                foreach (FileSystemInfo p_ChildNode in p_ChildNodes)
                {
                    UInt64 p_ChildLength = 0;
                    GladNodeInfo p_ChildNodeInfo = null;
                    // Directories are reported with length 0; files carry their byte length from
                    // FileInfo.
                    if ((p_ChildNode.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        System.IO.DirectoryInfo p_TmpDirInfo = new DirectoryInfo(p_ChildNode.FullName);
                        p_ChildNodeInfo = new GladNodeInfo(p_TmpDirInfo);
                    }
                    else
                    {
                        System.IO.FileInfo p_TmpFileInfo = new FileInfo(p_ChildNode.FullName);
                        p_ChildLength = (UInt64)p_TmpFileInfo.Length;
                        p_ChildNodeInfo = new GladNodeInfo(p_TmpFileInfo);
                    }

                    // Items go to the context one at a time; if an exception stops the loop,
                    // EndDirList is not reached.
                    m_Context.AddDirectoryItem(p_ChildNodeInfo, p_ChildLength, null);
                   
                }
                //end list
                m_Context.EndDirList();

            }
            catch ( Exception e)
            {
                return GladResult.ExceptionResult( e );
            }

            return GladResult.Success;
 
        }

        public GladResult CreateDirectory(string Uri)
        {
            try
            {
                string p_Path = m_Factory.GetPhysicalPath(Uri);
                // Directory.CreateDirectory also creates missing parent folders and succeeds when
                // the folder already exists.
                System.IO.Directory.CreateDirectory(p_Path);
            }
            catch (Exception e)
            {
                return GladResult.ExceptionResult(e);
            }

            return GladResult.Success;
        }

        public GladResult RemoveDirectory(string Uri)
        {
            try
            {
                string p_Path = m_Factory.GetPhysicalPath(Uri);
                // Without the recursive flag, Directory.Delete fails on a non-empty folder, and
                // that comes back as an exception result.
                System.IO.Directory.Delete(p_Path);
            }
            catch (Exception e)
            {
                return GladResult.ExceptionResult(e);
            }
            return GladResult.Success;
        }

        public GladResult DeleteFile(string Uri)
        {
            try
            {
                string p_Path = m_Factory.GetPhysicalPath(Uri);
               // File.Delete does not throw when the file is absent, so deleting a missing file
               // reports success.
               System.IO.File.Delete(p_Path);
            }
            catch (Exception e)
            {
                return GladResult.ExceptionResult(e);
            }
            return GladResult.Success;

        }

        public GladResult Move(string SrcUri, string DstUri, bool Overwrite)
        {
            try
            {
                string p_SrcPath = m_Factory.GetPhysicalPath(SrcUri);
                string p_DstPath = m_Factory.GetPhysicalPath(DstUri);
                // With Overwrite, an existing destination file is removed first; otherwise an
                // existing destination makes the move throw. Directory.Move moves both files and
                // folders, so one call covers either kind of source.
                if (Overwrite && File.Exists(p_DstPath))
                    File.Delete(p_DstPath);
                System.IO.Directory.Move(p_SrcPath, p_DstPath);
            }
            catch (Exception e)
            {
                return GladResult.ExceptionResult(e);
            }
            return GladResult.Success;
        }
   
        /*
         * OpenFileForWrite
         */
        public GladResult OpenFileForWrite(string Uri, bool Overwrite, UInt32 Offset, UInt32 Length)
        {
            try
            {
                string p_Path = m_Factory.GetPhysicalPath(Uri);

                //A write from the start replaces the file; a later offset writes into it there
                m_FileStream = new FileStream(p_Path, Offset == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                // With Offset 100 the file opens without truncation, and the next Write starts at
                // byte 100, overwriting or extending from there.
                m_FileStream.Seek(Offset, SeekOrigin.Begin);

                if (m_FileStream == null)
                    return GladResult.Failed("Create stream failed");
            }
            catch (Exception e)
            {
                return GladResult.ExceptionResult(e);
            }

            return GladResult.Success;
        }

        /*
         * Write
         */
        public GladResult Write(byte[] Data, UInt32 DataSize)
        {
            try
            {
                // Writes at the current position, so consecutive calls follow one another from the
                // open offset; DataSize must not exceed Data.Length.
                m_FileStream.Write(Data, 0, (int)DataSize);
            }
            catch (Exception e)
            {
                return GladResult.ExceptionResult(e);
            }

            return GladResult.Success;
        }

        /*
         * Close stream
         */
        public GladResult CloseWrite()
        {
            // The reference stays set, so EndRequest closes it a second time, which FileStream
            // allows.
            if (m_FileStream != null)
                m_FileStream.Close();
 
            return GladResult.Success;
        }

        public OpenReadResult OpenFileForRead(string Uri, UInt32 Offset, UInt32 Length)
        {
            string p_Path = m_Factory.GetPhysicalPath(Uri);

            // GetPhysicalPath returns null for an unknown virtual directory, an unmapped folder or
            // a '..' segment; that is reported as a plain failure with length -1.
            if (p_Path == null)
                return new OpenReadResult(GladResult.Fail, -1);
           

            try
            {
                m_FileStream = new FileStream(p_Path, FileMode.Open, FileAccess.Read);
                if (m_FileStream == null)
                {
                    return new OpenReadResult(GladResult.OpenStreamFailed, -1);
                }

                //Get the actual length;
                m_Length = m_FileStream.Length;

                //Check ranged GET scenario
                //We only support range GET if the file stream
                //support seek
                if (m_FileStream.CanSeek == false)
                {
                    //Partial Read over a non-seeking source
                    //It should not happen since we can't pick
                    //up range request
                    if (Offset != 0)
                    {
                        return new OpenReadResult(GladResult.Success, (int)m_Length);
                    }
                }

                // With a 1000-byte file, Offset 900 and Length 300 ask past the end and get
                // NoEnoughData with the 100 bytes that remain, while Offset 200 and Length 300
                // fit.
                if (Offset + Length > m_Length)
                {
                    //We don't have enough data to read
                    return new OpenReadResult(GladResult.NoEnoughData, (int)(m_Length - Offset));
                }

                //set read offset
                if (Offset != 0)
                {
                    // The seek is skipped for Offset 0 because a new stream already starts there.
                    m_FileStream.Seek(Offset, SeekOrigin.Begin);
                }
                if (Length != 0)
                {
                    // A nonzero Length narrows what Read will send; for Offset 200 and Length 300
                    // the result is PartialContent with 300.
                    m_Length = Length;
                }

                if (Offset != 0 || Length != 0)
                {
                    return new OpenReadResult(GladResult.PartialContent, (int)m_Length);
                }

                //Normal scenario;
                return new OpenReadResult(GladResult.Success, (int)m_Length);


            }
            catch (Exception e)
            {
                return new OpenReadResult(GladResult.ExceptionResult(e), -1);
            }

        }

        /*
         * Read
         */
        public GladResult Read()
        {
            try
            {
                // One buffer serves every chunk and is overwritten on the next pass, so OnReadData
                // has to use the bytes before it returns.
                byte[] p_Bytes = new byte[m_BufferSize];
                long p_ToRead = m_Length;
                while (p_ToRead != 0)
                {
                    long p_ReadThis = p_ToRead;
                    int p_ReadOut = 0;
                    if (p_ReadThis > m_BufferSize)
                    {
                        p_ReadThis = m_BufferSize;
                    }

                    p_ReadOut = m_FileStream.Read(p_Bytes, 0, (int)p_ReadThis);
                    // A zero read means end of file; the loop stops and still reports success even
                    // if fewer bytes than m_Length were sent.
                    if (p_ReadOut == 0)
                        break;
                    GladResult readResult = m_Context.OnReadData(p_Bytes, (UInt32)p_ReadOut);
                    // A refusal from the context stops the transfer with Fail, and the callback's
                    // own result is dropped.
                    if (readResult.Succeeded == false)
                        return GladResult.Fail;
                    p_ToRead = p_ToRead - p_ReadOut;

                }
            }
            catch (Exception e)
            {
                return GladResult.ExceptionResult(e); 
            }

            return GladResult.Success;
        }

        /// <summary>
        /// Accepts every command without acting on it.
        /// </summary>
        public GladResult DefCmdHandler(PluginCmd Cmd)
        {
            return GladResult.Success;
        }

        #endregion

        #region IStoragePluginInterfaceExt

        public TallanorLockResult Lock(string Uri)
        {
            // Locking is not offered: whole-file and range locks always fail with no lock id,
            // while Unlock reports success for any id.
            return new TallanorLockResult(GladResult.Fail, null);
        }

        public GladResult Unlock(string Uri, string LockId)
        {
            return GladResult.Success;
        }

        public TallanorLockResult LockRange(string Uri, UInt64 Begin, UInt32 Length)
        {
            return new TallanorLockResult(GladResult.Fail, null);
        }

        #endregion
    }
}
