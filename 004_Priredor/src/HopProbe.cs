/*
 * Checks whether a host answers within one overall time budget: it connects over TCP, optionally
 * completes a TLS 1.2 handshake using the given server name, and optionally sends a minimal HTTP
 * GET and reads the first response line. Every wait draws on the same deadline through Left, and
 * any exception leaves the result as it stood when the exception was thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Priredor {
 public static class HopProbe {
  public static bool Reach(string host,int port,string sni,string get,int seconds,out int? status){status=null;DateTime deadline=DateTime.UtcNow.AddSeconds(seconds);
   bool ok=false;
   try {
    using(TcpClient client=new TcpClient()){IAsyncResult connect=client.BeginConnect(host,port,null,null);if(!connect.AsyncWaitHandle.WaitOne(Left(deadline)))return false;client.EndConnect(connect);
     NetworkStream network=client.GetStream();network.ReadTimeout=network.WriteTimeout=Left(deadline);Stream stream=network;
     // When sni is set, reaching the host means the handshake finished; the SslStream leaves the
     // network stream open and is disposed in finally.
     SslStream ssl=null;try{if(sni!=null){ssl=new SslStream(network,true);IAsyncResult handshake=ssl.BeginAuthenticateAsClient(sni,null,System.Security.Authentication.SslProtocols.Tls12,true,null,null);if(!handshake.AsyncWaitHandle.WaitOne(Left(deadline)))return false;ssl.EndAuthenticateAsClient(handshake);stream=ssl;ok=true;}
      if(get==null)return ok;
      byte[] request=Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: "+get+"\r\nUser-Agent: Mozilla/5.0\r\nConnection: close\r\n\r\n");
      stream.Write(request,0,request.Length);StringBuilder line=new StringBuilder();byte[] buffer=new byte[1];
      while(line.Length<64&&DateTime.UtcNow<deadline){int read=stream.Read(buffer,0,1);if(read<=0)break;if(buffer[0]=='\n')break;line.Append((char)buffer[0]);}
      // Without TLS, any non-empty first line counts as reached, and status is set only when that
      // line matches, e.g. "HTTP/1.1 204 No Content" gives 204.
      if(sni==null&&line.Length>0)ok=true;Match match=Regex.Match(line.ToString(),"^HTTP/1\\.[01] (\\d{3})");if(match.Success)status=int.Parse(match.Groups[1].Value,CultureInfo.InvariantCulture);
     }catch{}finally{ if(ssl!=null)ssl.Dispose();}
    }
   }catch{}
   return ok;
  }
  /// <summary>
  /// Remaining milliseconds, floored at 1 so a spent deadline still gives a short positive timeout.
  /// </summary>
  static int Left(DateTime deadline){ return Math.Max(1,(int)(deadline-DateTime.UtcNow).TotalMilliseconds);}
 }
}
