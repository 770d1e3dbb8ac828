// Stand-in for the object-store SDK's Qiniu.RPC.CallRet, which no registry here serves: only the
// members that this project calls.
using System;

namespace Qiniu.RPC
{
    /// <summary>
    /// The outcome of a call: OK with the response body, or not OK with the exception.
    /// </summary>
    public class CallRet
    {
        public bool OK { get; set; }
        public string Response { get; set; }
        public Exception Exception { get; set; }
    }
}
