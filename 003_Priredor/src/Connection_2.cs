using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>Fetches the line list, with nodes set the node list first. True when a non-empty list
        /// replaced the displayed one; a failed or empty load keeps whatever is displayed.</summary>
        private async Task<bool> LoadLines(bool nodes)
        {
            if(State==null||string.IsNullOrEmpty(State.Token))return false;
            // The node load sits outside the try below, so an exception from it is not caught
            // here.
            if(nodes)await LoadNodes(false);
            try
            {
                Dictionary<string,object> d=await Api(new gh<string,string>("lines",State.Token),false);
                List<ServerLine> lines=ServerLines.Parse(d);
                // An empty parse counts as a failed load, so the displayed lines stay.
                if(lines.Count==0)return false;
                // Remember the selected line from the old list before it is replaced.
                ServerLine last=Lines.FirstOrDefault(IsSelectedLine);
                if(last!=null)LastListedLine=last;
                Lines=lines;LinesListed=true;linesFetched=DateTime.UtcNow;
                LinesV=ServerLines.LinesVersion(d);
                Show(null,null);
                return true;
            }
            catch{Log.Append("lines","load failed; keeping "+Lines.Count+" lines");return false;}
        }

        //The advertised version is only kept once the list loaded; a failed load forgets it again.
        private async Task ReloadLines(string version)
        {
            if(!await LoadLines(false))
            {
                // Forget the version only if it is still the advertised one. MinValue marks the
                // list as never fetched.
                if(LinesV==version){LinesV=null;linesFetched=DateTime.MinValue;}
                return;
            }
            // When the response carried no version, the advertised one is kept instead.
            if(LinesV==null)LinesV=version;
        }

        //The phone setup is SVIP only; force or reset fetch it again even when one is already shown.
        private async Task LoadMobile(bool force,bool reset)
        {
            // Skipped while a load runs, so two fetches never overlap. Without force or reset, an
            // existing setup is kept.
            if(!SVIP||State==null||string.IsNullOrEmpty(State.Token)||MobileLoading||!force&&!reset&&Mobile!=null)return;
            // Set and shown before the call, so the form shows the loading state while it waits.
            MobileLoading=true;MobileError=null;Show(null,null);
            try
            {
                try
                {
                    Dictionary<string,object> d=await Api(reset? new gh<string,string>("mobile_reset",State.Token)
                                                               : new gh<string,string>("mobile",State.Token),false);
                    Mobile=MobileSetup.Parse(d);
                    // A reply that parses to nothing is treated as an error with a retry hint.
                    if(Mobile==null)MobileError="手机配置没有取到，请点「重新获取」。";
                }
                catch(ServerError ex){Mobile=null;
                    // Only "mobile_plan_required" gets its own message. Any other server error
                    // gets the generic one.
                    MobileError=ex.Name=="mobile_plan_required"? "SVIP 才能在手机上用。" : "手机配置暂时生成不了，请稍后重试。";}
                catch{Mobile=null;MobileError="手机配置暂时生成不了，请检查网络后重试。";}
            }
            finally{MobileLoading=false;Show(null,null);}
        }
    }
}
