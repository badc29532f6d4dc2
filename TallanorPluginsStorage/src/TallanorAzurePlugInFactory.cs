/*
 * Resolves request URIs against virtual directories for a storage plugin and hands each session a
 * request handler built with this factory. Initialize must run before any lookup, because it
 * stores the virtual directory manager and creates the cache. GetAzurePlugin splits a URI into
 * virtual directory, container and blob, then reads the repository path, account name and keys
 * from the directory's card fields, caching what it finds. GetPhysicalPath joins the rest of the
 * URI onto the directory's physical root, refuses parent segments and switches to backslashes.
 */
using System;
using System.Collections;
using System.Web;
using Tallanor.Plugin;

namespace Tallanor.Plugins.Storage
{
    public class TallanorAzurePlugInFactory : IStoragePluginFactory
    {
        /// <summary>
        /// The cache holds two kinds of keys: field ids for the account name and keys, and virtual
        /// directory names for repository paths.
        /// </summary>
        IVirtualDirectoryMgr m_VDirMgr;
        //we want to cache this info in the current single session model
        Hashtable m_Cache;

        public object CreateNewRequestHandler(IStorageSessionCtx Ctx)
        {
            // Passes this factory along with the session context, so the handler gets the shared
            // manager and cache.
            return new TallanorAzurePlugIn(Ctx, this);
        }

        public GladResult Initialize(System.Collections.ArrayList VDirList, IVirtualDirectoryMgr VDirMgr)
        {
            m_VDirMgr = VDirMgr;

            m_Cache = new Hashtable();


            return GladResult.Success;
        }

        /// <summary>
        /// Changes are not applied here, and the cache is not cleared, so previously cached values
        /// stay in use.
        /// </summary>
        public GladResult OnConfigChange(System.Collections.ArrayList VDirList)
        {
            return GladResult.Success;
        }

        /// <summary>
        /// Card field ids passed to GetSafeCardFieldValue; the values are used only as lookup keys.
        /// </summary>
        const string RepositoryPathField = "{98E04B7F-8095-484d-A45A-B48EEFF12E7C}";
        const string PhysicalRootField = "{4A3C8DF8-D2E5-4b99-AF00-63D228FFF86A}";
        const string AccountNameField = "{1EE2769E-E92A-448f-B0DA-FFBE946F7782}";
        const string PrimaryKeyField = "{A4E54D46-595D-4074-AA47-A33BA10DECE0}";
        const string SecondaryKeyField = "{6DCA4C0E-6674-4ce9-9DA7-D1913688C4CA}";

        /// <summary>
        /// Splits "/vdir/cont/a/b.txt" into vdir "vdir", ContainerName "cont" and BlobName
        /// "a/b.txt". With no second slash, ContainerName and BlobName stay null. The uri must not
        /// be empty, because Substring(1) throws on "". Needs Initialize to have run first, since
        /// it creates m_Cache and the vdir manager.
        /// </summary>
        public string GetAzurePlugin(string uri, out string AccountName, out string ContainerName, out string BlobName, out string PrimaryKey, out string SecondaryKey)
        {
            string uriFirstPart = uri.Substring(1);
            //Need to remove this vdir from this uri
            int pos = uriFirstPart.IndexOf('/');
            string repositoryPath = null;

            string uriSecondPart = null;
            ContainerName = null;
            BlobName = null;
            if (pos != -1)
            {
                uriFirstPart = uriFirstPart.Substring(0, pos);
                // This keeps the leading slash: for "/vdir/cont/a/b.txt", pos is 4 and
                // uriSecondPart is "/cont/a/b.txt".
                uriSecondPart = uri.Substring(1).Substring(pos);

                ContainerName = uriSecondPart.Substring(1);
                pos = ContainerName.IndexOf('/');
                if (pos != -1)
                {
                    ContainerName = ContainerName.Substring(0, pos);
                    // Continuing the example, "cont/a/b.txt" gives pos 4, so Substring(5) yields
                    // "a/b.txt".
                    BlobName = uriSecondPart.Substring(1).Substring(pos+1);
                }

            }

            IVirtualDirectory virtualDir = m_VDirMgr.GetVirtualDirectory(uriFirstPart);

            // Keyed by the field id alone, so the first value found is returned for every virtual
            // directory afterwards. A null value is not stored, so the next call reads the card
            // again.
            if (m_Cache.ContainsKey(AccountNameField) == false)
            {
                AccountName = virtualDir.GetSafeCardFieldValue(AccountNameField);
                if (AccountName != null)
                {
                    m_Cache[AccountNameField] = AccountName;
                }
            }
            else
                AccountName = m_Cache[AccountNameField] as string;

            if (m_Cache.ContainsKey(PrimaryKeyField) == false)
            {
                PrimaryKey = virtualDir.GetSafeCardFieldValue(PrimaryKeyField);
                if (PrimaryKey != null)
                {
                    m_Cache[PrimaryKeyField] = PrimaryKey;
                }
            }
            else
                PrimaryKey = m_Cache[PrimaryKeyField] as string;


            if (m_Cache.ContainsKey(SecondaryKeyField) == false)
            {
                SecondaryKey = virtualDir.GetSafeCardFieldValue(SecondaryKeyField);
                if (SecondaryKey != null)
                {
                    m_Cache[SecondaryKeyField] = SecondaryKey;
                }
            }
            else
                SecondaryKey = m_Cache[SecondaryKeyField] as string;




            // Unlike the account name and keys, the repository path is cached per virtual
            // directory name.
            if (m_Cache.ContainsKey(uriFirstPart) == false)
            {
                repositoryPath = virtualDir.GetSafeCardFieldValue(RepositoryPathField);
                if (repositoryPath != null)
                {
                    m_Cache[uriFirstPart] = repositoryPath;
                }
            }
            else
                repositoryPath = m_Cache[uriFirstPart] as string;

            // Returns null unless the repository path and both keys were found, cached or not. The
            // account name is not checked here.
            if (repositoryPath == null || PrimaryKey == null || SecondaryKey == null)
            {
                return null;
            }

            return repositoryPath;
        }



        /// <summary>
        /// Reads the physical root on every call, with no caching. For "/vdir/x/y.txt" and root
        /// "C:\data", the result is "C:\data\x\y.txt". A URI with no second slash yields the root
        /// itself.
        /// </summary>
        public string GetPhysicalPath(string uri)
        {
            string uriFirstPart = uri.Substring(1);
            string physicalPath = null;
            //Need to remove this vdir from this uri
            int pos = uriFirstPart.IndexOf('/');
            string repositoryPath = null;

            string uriSecondPart = "";
            if (pos != -1)
            {
                uriFirstPart = uriFirstPart.Substring(0, pos);
                uriSecondPart = uri.Substring(1).Substring(pos);
            }

            
            IVirtualDirectory virtualDir = m_VDirMgr.GetVirtualDirectory(uriFirstPart);             
            {
                repositoryPath = virtualDir.GetSafeCardFieldValue(PhysicalRootField);
                if (repositoryPath == null)
                    return null;

                // Any ".." segment returns null, so no path is built that could climb above the
                // physical root.
                if (ContainsParentSegment(uriSecondPart))
                    return null;

                physicalPath = repositoryPath + uriSecondPart;
                physicalPath = physicalPath.Replace('/', '\\');

                return physicalPath;                
            }                       
            
        }

        private static bool ContainsParentSegment(string relativePath)
        {
            foreach (string segment in relativePath.Split('/', '\\'))
            {
                // Flags segments with ".." that contain nothing but dots and spaces. ".." and "..
                // " match, while "a..b" (text left after trimming) and "." (no "..") do not.
                if (segment.IndexOf("..", StringComparison.Ordinal) >= 0 && segment.TrimEnd('.', ' ').Length == 0)
                    return true;
            }
            return false;
        }

        const string PlugInId = "{8D4CA47E-0163-4cc6-BED0-8AD894ECE69C}";
        public string ProviderId
        {
            get
            {
                return PlugInId;
            }
        }

        /// <summary>
        /// Reports every virtual directory as active, whatever its name.
        /// </summary>
        public GladVDirStatus GetVDirStatus(string VDirName)
        {
            return GladVDirStatus.Active;
        }
    }
}
