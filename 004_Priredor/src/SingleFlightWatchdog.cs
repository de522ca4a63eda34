/*
 * Runs a callback on a one-shot timer that is re-armed only after each run ends, so runs never
 * overlap. A throwing callback triggers the optional failure handler, and disposing stops further
 * runs.
 */
using System;
using System.Threading;

namespace Priredor {
 public sealed class SingleFlightWatchdog:IDisposable {
  readonly Timer timer;readonly Action tick,failed;readonly int delay;int disposed,running;
  public SingleFlightWatchdog(Action tick,Action failed,int delayMilliseconds=1000){if(tick==null||delayMilliseconds<1)throw new ArgumentException("invalid_watchdog");this.tick=tick;this.failed=failed;delay=delayMilliseconds;timer=new Timer(_=>Run(),null,-1,-1);timer.Change(delay,-1);}
  /// <summary>
  /// The running flag drops overlapping calls, and re-arming in finally starts the next delay only
  /// after this run completes or fails.
  /// </summary>
  void Run(){if(Interlocked.CompareExchange(ref running,1,0)!=0)return;try{if(Interlocked.CompareExchange(ref disposed,0,0)==0)tick();}catch{try{if(failed!=null)failed();}catch{}}finally{Interlocked.Exchange(ref running,0);if(Interlocked.CompareExchange(ref disposed,0,0)==0){try{timer.Change(delay,-1);}catch(ObjectDisposedException){}}}}
  public void Dispose(){if(Interlocked.Exchange(ref disposed,1)==0)timer.Dispose();}
 }
}
