using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>
        /// Null once the link is off. "protection" when the service refused or left protection on.
        /// "offline" when the link did not drop within 8000.
        /// </summary>
        private async Task<string> RemoveProtection()
        {
            // Reset so a reason left from an earlier attempt is not reported.
            ClearError=null;
            try
            {
                // If this throws, the catch only logs and falls through to the wait, so the link
                // state alone decides.
                HelperResult r=await Task.Run(()=>vpn.Call(new gx<string,string>("clear")));
                Dictionary<string,object> d=r.Data;
                // Even an ok reply counts as a refusal while protection is still active.
                if(!B(d,"ok")||B(d,"protection_active"))
                {
                    // The service's own error wins, then still_active, then refused.
                    ClearError=S(d,"error")??(B(d,"protection_active")? "still_active" : "refused");
                    Log.Append("update","protection not removed "+(ClearError));return "protection";
                }
            }
            catch(Exception ex){Log.Append("update","service not answering before the update "+ex.GetType().Name);}
            //Wait for the link to be gone before handing it to the installer.
            bool off=await Task.Run(()=>vpn.WaitOff(8000));
            if(!off)Log.Append("update","offline after disconnect");
            return off? null : "offline";
        }

        /// <summary>The disk hold on the staging folder, so nothing can swap the installer between the
        /// checks and the launch. null when the hold is in place, otherwise why it is not.</summary>
        private async Task<string> HoldUpdate()
        {
            if(Session==null)return "no_session";
            try
            {
                HelperResult r=await Task.Run(()=>vpn.Call(new gx<string,string>("hold_folder",S(Session,"dir")??"",
                    S(Session,"id")??"",S(Session,"fingerprint")??"",S(Session,"installer")??"",S(Session,"sha256")??"",D(Session,"size").ToString())));
                Dictionary<string,object> d=r.Data;
                // Only an explicit ok from the service counts as a hold.
                if(B(d,"ok"))return null;
                Log.Append("update","hold refused "+(S(d,"error")??""));return S(d,"error")??"refused";
            }
            catch(Exception ex){Log.Append("update","hold: service not answering "+ex.GetType().Name);return "service";}
        }
    }
}
