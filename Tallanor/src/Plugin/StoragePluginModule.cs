/*
 * Exposes the local file system storage plug-in to the host: each GetStoragePluginFactory call
 * returns a new factory, and the two properties return fixed strings that name and describe the
 * plug-in class.
 */
using Tallanor.Plugins.Storage;

namespace Tallanor.Plugin
{
    public class StoragePluginModule : IStoragePluginModule
    {
        public StoragePluginModule()
        {
        }

        public IStoragePluginFactory GetStoragePluginFactory()
        {
            return new TallanorLocalFileSysPlugInFactory();
        }

        public string PluginFQDN
        {
            get
            {
                return "Tallanor.Plugins.Storage.TallanorLocalFileSysPlugIn";
            }
        }

        public string PluginDescription
        {
            get
            {
                return "Tallanor Local File System Plugin";
            }
        }
    }
}
