/*
 * Creates the per-session request handlers and resolves their URIs to local paths through the
 * virtual directory manager that Initialize stores, so Initialize is needed before any path is
 * resolved. GetPhysicalPath splits the URI into a virtual directory name and a sub-path, reads the
 * folder mapped to that directory, rejects '..' segments and joins the two with backslashes. The
 * vdir list and config changes are ignored, and the status is always reported as offline.
 */
using System;
using System.Collections;

using Tallanor.Plugin;

namespace Tallanor.Plugins.Storage
{
    class TallanorLocalFileSysPlugInFactory : IStoragePluginFactory
    {
        IVirtualDirectoryMgr m_VDirMgr;

        #region IStoragePluginFactory Members

       
        public object CreateNewRequestHandler(IStorageSessionCtx Ctx)
        {
            // Each handler gets this factory so that it can call GetPhysicalPath.
            return new TallanorLocalFileSysPlugIn(Ctx, this);
        }

        public GladResult Initialize(ArrayList VDirList, IVirtualDirectoryMgr VDirMgr)
        {
            m_VDirMgr = VDirMgr;
            return GladResult.Success;
        }
     
        public GladResult OnConfigChange(ArrayList VDirList)
        {
            return GladResult.Success;
        }

        public string ProviderId
        {
            
            get { return "{A99CCB1F-6FBD-4fd8-AF9C-A897A24F37EF}"; }
        }

        #endregion

       /*
        * Input Uri: "/virtualname[/somepath/xxx.yyyy".
        * Output is the full local physical path
        * 
        */

        public string GetPhysicalPath(string uri)
        {
            // For "/docs/a/b.txt" this gives vDirName "docs" and sub-path "/a/b.txt"; "/docs" has
            // no further slash, so the sub-path stays empty and the result is the mapped folder
            // itself.
            string vDirName = uri.Substring(1);
            string p_Path = null;

            int p_SlashPos = vDirName.IndexOf('/');
            string vDirValue = null;
            string p_SubPath = "";
            if (p_SlashPos != -1)
            {
                vDirName = vDirName.Substring(0, p_SlashPos);
                p_SubPath = uri.Substring(1).Substring(p_SlashPos);
            }

            //If there is '/' then the end part is the sub-directory/file path;

            IVirtualDirectory p_VDir = m_VDirMgr.GetVirtualDirectory(vDirName);
            if (p_VDir == null)
            {
                return null;
            }

            vDirValue = p_VDir.GetSafeCardFieldValue("{4A3C8DF8-D2E5-4b99-AF00-63D228FFF86A}");
            if (vDirValue == null)
            {
                return null;
            }

            //A ".." segment would reach outside the vdir's folder
            foreach (string p_Segment in p_SubPath.Split('/', '\\'))
            {
                // A segment made only of dots and spaces with at least two dots, such as ".." or
                // "...", is refused; a name like "a..b" passes.
                if (p_Segment.Contains("..") && p_Segment.TrimEnd('.', ' ').Length == 0)
                    return null;
            }

            p_Path = vDirValue;
            
            p_Path = p_Path + p_SubPath;


            // With a mapped folder C:\share, the example becomes C:\share\a\b.txt.
            p_Path = p_Path.Replace('/', '\\');
           

            return p_Path;
        }

        public GladVDirStatus GetVDirStatus(string VDirName)
        {
            return GladVDirStatus.Offline;
        }
    }
}
