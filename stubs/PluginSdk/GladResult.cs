// Stand-in for the host program's plug-in contract, which can't be had here: only the members
// that the plug-ins call.
using System;

namespace Tallanor.Plugin
{
    /// <summary>
    /// Named results are shared instances and only code 0 succeeds; Failed builds a new one with
    /// Fail's code and a prefixed message.
    /// </summary>
    public class GladResult
    {
        public static readonly GladResult Success = new GladResult(0, "Success");
        public static readonly GladResult False = new GladResult(1, "False");
        public static readonly GladResult PartialContent = new GladResult(2, "PartialContent");
        public static readonly GladResult NoEnoughData = new GladResult(3, "NoEnoughData");
        public static readonly GladResult Fail = new GladResult(-1, "Fail");
        public static readonly GladResult OpenStreamFailed = new GladResult(-2, "OpenStreamFailed");

        GladResult(int ResultCode, string Message)
        {
            this.ResultCode = ResultCode;
            this.Message = Message;
        }

        public int ResultCode { get; private set; }

        public string Message { get; private set; }

        public bool Succeeded
        {
            get { return ResultCode == 0; }
        }

        public static GladResult Failed(string Message)
        {
            return new GladResult(Fail.ResultCode, "Fail: " + Message);
        }

        public static GladResult ExceptionResult(Exception e)
        {
            return Failed(e.Message);
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
