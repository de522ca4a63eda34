/*
 * Asks the local service on a pool thread to release a session's update hold; a refusal or a
 * failed call is only logged, so the caller carries on.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed partial class Connection
    {
        private async Task ReleaseUpdateHold(string session)
        {
            try
            {
                HelperResult r=await Task.Run(()=>vpn.Call(new gx<string,string>("update_release",session)));
                Dictionary<string,object> d=r.Data;
                // A refusal that gives no error text logs an empty reason.
                if(!B(d,"ok"))Log.Append("update","hold not released "+(S(d,"error")??""));
            }
            catch(Exception ex){Log.Append("update","hold not released "+ex.GetType().Name);}
        }
    }
}
