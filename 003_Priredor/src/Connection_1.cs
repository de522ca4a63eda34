/*
 * Fetches the rules for the signed-in session and keeps only the size of their ai_domains list,
 * then calls Show so the count is displayed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed partial class Connection
    {
        //The rules only feed the count for the bar.
        private async Task LoadRules()
        {
            if(State==null||string.IsNullOrEmpty(State.Token))return;
            try
            {
                Dictionary<string,object> d=await Api(new gh<string,string>("rules",State.Token),false);
                // A missing key or a non-list value leaves the previous count as it was, and any
                // failure is swallowed.
                object doms; if(d.TryGetValue("ai_domains",out doms)&&doms is IList)AiDomainCount=((IList)doms).Count;
                Show(null,null);
            }catch{}
        }
    }
}
