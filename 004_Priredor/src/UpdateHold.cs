/*
 * Stores a UTC timestamp tagged with a session id as string pairs and returns it only for the
 * matching session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Priredor {
 public static class UpdateHold {
  public static Dictionary<string,string> Write(string session,DateTime at){return new Dictionary<string,string>{{"session_id",session},{"at",at.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture)}};}
  public static DateTime? Read(IDictionary<string,string> saved,string session) {
   string id,value;
   // A null dictionary, empty session, missing key or different session id all give null.
   if(saved==null||string.IsNullOrEmpty(session)||!saved.TryGetValue("session_id",out id)||id!=session||!saved.TryGetValue("at",out value))return null;
   DateTime at;
   // Round-trip parsing keeps the UTC kind of the "o" text written by Write; unparseable text
   // gives null.
   if(!DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out at))return null;
   return at.ToUniversalTime();
  }
 }
}
