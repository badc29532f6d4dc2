using System;
using System.IO;
using Tallanor.Plugin;
using Tallanor.Stubs;
using Xunit;

namespace Tallanor.Tests
{
    /// <summary>
    /// Runs requests on a plug-in's factory with the host stand-in's vdirs and session context, as
    /// the host joins them.
    /// </summary>
    public abstract class HostTestsBase
    {
        protected StringWriter m_Output = new StringWriter();
        protected SessionCtx m_Ctx;
        protected VirtualDirectoryMgr m_VDirMgr;
        protected IStoragePluginFactory m_Factory;

        protected void Start(IStoragePluginFactory Factory, params string[] IniLines)
        {
            m_Ctx = new SessionCtx(m_Output);
            m_VDirMgr = new VirtualDirectoryMgr(IniLines);
            m_Factory = Factory;
            m_Factory.Initialize(m_VDirMgr.VDirList, m_VDirMgr);
        }

        protected GladResult Request(Func<IStoragePluginRequestHandler, GladResult> Call)
        {
            return Program.Request(m_Factory, m_Ctx, Call);
        }

        /// <summary>
        /// The bytes that a host's get delivers, after checking its result.
        /// </summary>
        protected byte[] Get(string Uri, uint Offset, uint Length, GladResult Expected)
        {
            MemoryStream p_Read = new MemoryStream();
            m_Ctx.ReadTarget = p_Read;
            Assert.Same(Expected, Request(h => Program.Get(h, Uri, Offset, Length)));
            return p_Read.ToArray();
        }

        protected OpenReadResult OpenFileForRead(string Uri, uint Offset, uint Length)
        {
            OpenReadResult p_Open = null;
            Request(h => (p_Open = h.OpenFileForRead(Uri, Offset, Length)).Result);
            return p_Open;
        }
    }
}
