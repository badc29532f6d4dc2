// Stand-in for the host program's plug-in contract, which can't be had here: only the members
// that the plug-ins call.
namespace Tallanor.Plugin
{
    public class OpenReadResult
    {
        public OpenReadResult(GladResult Result, int Size)
        {
            this.Result = Result;
            this.Size = Size;
        }

        public GladResult Result { get; private set; }

        public int Size { get; private set; }
    }

    public class TallanorLockResult
    {
        public TallanorLockResult(GladResult Result, string LockId)
        {
            this.Result = Result;
            this.LockId = LockId;
        }

        public GladResult Result { get; private set; }

        public string LockId { get; private set; }
    }

    public class PluginCmd
    {
    }

    public enum GladVDirStatus
    {
        Offline,
        Active
    }
}
