/*
 * Registers and removes a Windows scheduled task that acts as an update failsafe. Arm writes a
 * Task Scheduler XML definition into the runtime directory, imports it through schtasks.exe under
 * a fixed task name, then deletes the file. Disarm deletes the task by that same name. Both log
 * the schtasks exit code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
namespace Priredor {
 public sealed class ScheduledUpdateTask:IUpdateFailsafe {
  public const string Name="Priredor\\UpdateFailsafe";
  /// <summary>
  /// The task runs as the local system account from the given time, which is converted to local
  /// time, and repeats every five minutes with no end. Each run starts the BrinoTra service and
  /// then runs Uninstall.exe from root with --update-failsafe.
  /// </summary>
  public static string Xml(DateTime at,string root){return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers><TimeTrigger><Repetition><Interval>PT5M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition><StartBoundary>"+at.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:ss",CultureInfo.InvariantCulture)+"</StartBoundary><Enabled>true</Enabled></TimeTrigger></Triggers><Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals><Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT5M</ExecutionTimeLimit><Enabled>true</Enabled></Settings><Actions Context=\"Author\"><Exec><Command>"+Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"sc.exe")+"</Command><Arguments>start BrinoTra</Arguments></Exec><Exec><Command>"+SecurityElement.Escape(Path.Combine(root,"Uninstall.exe"))+"</Command><Arguments>--update-failsafe</Arguments></Exec></Actions></Task>";}
  /// <summary>
  /// Both output streams are read to the end before waiting, so a full pipe cannot stall the child;
  /// if it has not exited after 15 seconds it is killed and -1 is returned.
  /// </summary>
  static int Schtasks(string arguments){using(Process p=Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"schtasks.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})){p.StandardOutput.ReadToEnd();p.StandardError.ReadToEnd();if(!p.WaitForExit(15000)){try{p.Kill();}catch{}return -1;}return p.ExitCode;}}
  public void Arm(DateTime at){
   // Written as UTF-16 to match the encoding declared in the XML header.
   string path=Path.Combine(WindowsTunnelRuntime.RuntimeDirectory,"update-task.xml");File.WriteAllText(path,Xml(at,WindowsTunnelRuntime.Root),Encoding.Unicode);
   // /F replaces any existing task with this name, and the XML file is deleted whether or not
   // schtasks succeeds.
   try{int code=Schtasks("/Create /TN \""+Name+"\" /XML \""+path+"\" /F");ServiceLog.Append("update task armed "+code.ToString(CultureInfo.InvariantCulture));}finally{try{File.Delete(path);}catch{}}
  }
  public void Disarm(){int code=Schtasks("/Delete /TN \""+Name+"\" /F");ServiceLog.Append("update task removed "+code.ToString(CultureInfo.InvariantCulture));}
 }
}
