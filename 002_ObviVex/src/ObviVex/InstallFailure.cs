/*
 * An exception carrying a cause and a code beside its message, plus a detail string that can be
 * set after it is thrown.
 */
using Microsoft.Win32;
using System;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ObviVex
{
    internal sealed class InstallFailure : Exception
    {
        public readonly string Cause;
        public readonly string Code;
        /// <summary>
        /// Starts empty rather than null, so readers need no null check.
        /// </summary>
        public string Detail = "";

        public InstallFailure(string cause, string code, string message, Exception inner = null)
            : base(message, inner)
        {
            Cause = cause;
            Code = code;
        }
    }
}
