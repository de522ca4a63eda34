using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    /// <summary>The connection: the line list comes from the API; the link and the protection go through
    /// the local service.</summary>
    public sealed partial class Connection
    {
        //The helper runs synchronously on a pool thread, so the connect handler returns at once instead of
        //keeping the click's call stack alive until the link gives up.
        private async Task<string> RunConnect()
        {
            HelperResult r=null;
            // Any exception from the helper run is swallowed, so a failed run returns null just
            // like a refused one.
            try{r=await Task.Run(()=>vpn.Call(new { op = "connect" }));}catch{}
            // Null unless the helper answered OK; otherwise its "log" field, which can itself be
            // null.
            return r!=null&&r.OK? S(r.Data,"log"):null;
        }

        /// <summary>What the link is doing for the status line, read off a pool thread so the form thread
        /// never waits on a helper run. Empty while the service is not running or the read fails.</summary>
        private async Task<string> ReadLinkStatus()
        {
            HelperResult r=null;
            try{r=await Task.Run(()=>vpn.Call(new { op = "status" }));}catch{}
            // An OK reply without a "log" field also gives empty, so callers never get null.
            return r!=null&&r.OK? S(r.Data,"log")??"":"";
        }
    }
}
