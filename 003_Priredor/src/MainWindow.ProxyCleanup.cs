/*
 * Handles the cleanup dialog for other proxy software and the connect/disconnect toggle.
 * ShowProxyCleanup scans, lists each find with its buttons, applies the one action picked, then
 * scans again. ConnectOrDisconnectAsync waits out busy work, confirms the account if needed,
 * checks the tier gate, closes other proxies before connecting, calls link.Connect, then warns
 * about Chrome. link.Prefs.ProxyChoice holds the ids paused locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.ServiceProcess;
namespace Priredor {
public sealed partial class MainWindow : Form {
async System.Threading.Tasks.Task ShowProxyCleanup() {
// The loop ends only at the return below, so each handled action redraws the list from a fresh
// scan.
while(true){
var result=await link.ProxyScan();var records=await link.ProxyRecords();
// An id counts as paused if the service says so or it is a key in ProxyChoice; action and target
// keep the last click before Accept.
var choice=link.Prefs.ProxyChoice;Func<string,bool> paused=id=>choice.ContainsKey(id);string action=null,target=null;
using(var d=new Dialog("清理其他代理软件",460)){
var found=(result!=null&&result.ok&&result.found!=null)?result.found.ToList():new List<ProxyFoundItem>();
// A null scan result is shown as the service not running, and falls back to the plain message when
// that text is missing.
if(found.Count==0)d.Text_(result==null?(ServiceTrouble.Text("service_not_running")??"没有发现"):"没有发现",9.5f,Palette.Ink2,false,12);
foreach(var item in found){
bool isPaused=item.paused||paused(item.id);
var row=new Panel{Size=new Size(412,34),BackColor=Palette.Surface};
var name=new Label{Text=ProxyCleanupCopy.Name(item.id),Font=Palette.Font(10f,true),ForeColor=Palette.Ink,AutoEllipsis=true,
Location=new Point(0,2),Size=new Size(150,20),BackColor=Palette.Surface};
// The paused label shows only for a local pause the service does not report.
var semantic=new Label{Text=isPaused&&!item.paused?"已暂停":ProxyCleanupCopy.State(item),Font=Palette.Font(8.5f),ForeColor=Palette.Ink3,AutoEllipsis=true,
Location=new Point(0,20),Size=new Size(150,14),BackColor=Palette.Surface};row.Controls.AddRange(new Control[]{name,semantic});
var actions=new List<FlatButton>();
// Absent items with cleared data get only restore; present items get pause or resume plus clean;
// anything else gets no buttons.
if(!item.present&&item.cleared!=null){var restore=new FlatButton("恢复",FlatButton.Kind.Outline){Size=new Size(72,28)};
restore.Click+=(o,e)=>{action="restore";target=item.id;d.Accept();};actions.Add(restore);}
else if(item.present){
if(isPaused){var resume=new FlatButton("不再暂停",FlatButton.Kind.Outline){Size=new Size(90,28)};
resume.Click+=(o,e)=>{action="unpause";target=item.id;d.Accept();};actions.Add(resume);}
else{var pause=new FlatButton("只暂停接管",FlatButton.Kind.Outline){Size=new Size(100,28)};
pause.Click+=(o,e)=>{action="pause";target=item.id;d.Accept();};actions.Add(pause);}
var clean=new FlatButton("彻底清除",FlatButton.Kind.Outline){Size=new Size(90,28)};
clean.Click+=(o,e)=>{action="clean";target=item.id;d.Accept();};actions.Add(clean);
}
// Buttons are placed right to left from 412 with 8px gaps: pause (100) lands at 312, then clean
// (90) at 214.
int offset=412;foreach(var button in actions){offset-=button.Width;button.Location=new Point(offset,3);button.BackColor=Palette.Surface;
button.AccessibleName=button.Text+" "+ProxyCleanupCopy.Name(item.id);row.Controls.Add(button);offset-=8;}
d.Add(row,6);}
var cancel=new FlatButton("完成",FlatButton.Kind.Primary){Size=new Size(d.D(96),d.D(34))};cancel.Click+=(o,e)=>d.Accept();
d.Body.Controls.Add(cancel);Present(d);}
// Closing without a choice, or while a preview dialog is open, ends the loop.
if(action==null||PreviewDialog!=null)return;
var targets=new[]{target};
if(action=="clean"){await CleanProxies(targets,result.token,this);
}else if(action=="pause"){await PauseProxies(targets,this,link.Session!=null);
}else if(action=="unpause"){link.Prefs.ProxyChoice.Remove(target);SavePrefs();link.Log.Append("proxies","pause off "+target);
}else if(action=="restore"){
// The record comes from before the dialog opened; with no match, restore is skipped and
// RestoreText reports that.
var read=records.FirstOrDefault(record=>record.id==target);var restored=read==null?null:await link.ProxyRestore(read.record);
MessageBox.Show(this,ProxyCleanupCopy.RestoreText(target,read,restored),"清理其他代理软件");}
}
}

async System.Threading.Tasks.Task ConnectOrDisconnectAsync(bool byKey=false){
if(keyPending=="disconnect"){BeginDisconnectNote();if(!link.Reconnecting&&link.Busy){disconnectNote="正在等上一步操作结束，然后断开…";Render();}}
// Waits up to 200 × 100 ms, about 20 s, for a busy link unless it is reconnecting, then goes on
// regardless.
for(int i=0;i<200&&link.Busy&&!link.Reconnecting;i++)await System.Threading.Tasks.Task.Delay(100);
if(link.Session==null&&link.Account==null){Render();
var confirmed=await link.ConnectWithSelectedLine();
// A revoked sign-in or an unconfirmed account stops here before any gate check.
if(link.Revoked){ForgetSignIn("","登录已失效，请重新登录。在别的电脑登录过、或卸载过蜂速时会这样。");return;}
if(!confirmed){link.Summary="账号状态未确认";link.Detail="无法确认账号状态，请检查网络后重试，或在账号页刷新。";Render();return;}
Render();}
var gate=TierView.ConnectGate(link.Account,link.Prefs.Line,link.Session!=null||link.Connecting,byKey);
if(gate=="ask"){var moved=await MoveToFreeLine(AccountPolicy.Free(link.Account));if(!moved)return;}
else if(gate=="plan_required"){link.Log.Append("connect","not started: free tier, saved line is not the free line");link.ShowError("plan_required");Render();return;}
// Other proxies are closed only when connecting; if that fails, paused proxies resume and nothing
// starts.
bool closed=link.Session==null?await CloseOtherProxies():true;
if(!closed){link.ProxyResume();return;}
if(link.Session!=null&&!await CloseClaudeFirst("即将断开连接")) return;
if(link.Session!=null)link.WokeConnected=null;
bool measureKey=link.Session!=null;var startedKey=DateTime.UtcNow;
if(measureKey){disconnectNote="正在关闭加密隧道并恢复网络…";Render();}
if(measureKey){for(int i=0;i<200&&link.Busy&&!link.Reconnecting;i++)await System.Threading.Tasks.Task.Delay(100);}
// link.Connect serves both directions; the heartbeat restarts only once the phase is Connected.
heartbeat.Stop();retry.Stop();await link.Connect();if(link.Phase==UIPhase.Connected)heartbeat.Start();Render();
if(measureKey)link.Log.Append("disconnect","key "+(int)(DateTime.UtcNow-startedKey).TotalMilliseconds+"ms left="+(link.Session!=null));
// A disconnect that leaves the session up while the link is idle is treated as stuck and offers a
// gateway repair.
if(measureKey&&link.Session!=null&&!link.Busy){link.Log.Append("disconnect","service did not end the session: repair offered");await RepairGateway();Render();}
if(link.Session==null)link.ProxyResume();
if(link.Phase==UIPhase.Connected){
// Chrome only reads the locale at startup, so keeping the old language is silent.
if(link.ChromeLocale!=null&&!link.ChromeLanguageApplied)Balloon("Chrome 的语言还没跟随线路","Chrome 开着改不了。关掉 Chrome 再打开，网站看到的语言就和线路一致了。");
// A proxy extension can send Chrome around the tunnel. Named, not hunted.
List<string> ext;try{ext=await System.Threading.Tasks.Task.Run(()=>ChromeTweaks.ProxyExtensionsInstalled());}catch{ext=new List<string>();}
if(ext.Count>0)Balloon("Chrome 装了代理插件","「"+string.Join("、",ext)+"」开着时会让 Chrome 绕开蜂速。请在插件里切到「直接连接」或停用它。");}
}
async System.Threading.Tasks.Task RenewOrNudgeAsync(){
// While recovery runs, a heartbeat request is queued there and the link nudged instead of
// renewing.
if(recovery.Running.HasValue){recovery.Request(RecoveryTrigger.Heartbeat,DateTime.UtcNow);link.Nudge();return;}
await Renew();
}
async Task<string> ProxiesBackAdvice(string[] left,bool back){
// A failed service listing counts as no running services.
List<string> services;try{services=await Task.Run(()=>ServiceProgramsRunning());}catch{services=new List<string>();}
var needed=left.Where(n=>services.Contains(n,StringComparer.OrdinalIgnoreCase)).ToList();
if(!back&&needed.Count==0)return null;
// Advice covers every known service program running plus each name in left.
return ProxyApps.ServiceAdvice(services.Where(ProxyApps.ServiceProgramKnown).Concat(left));}
}
}
