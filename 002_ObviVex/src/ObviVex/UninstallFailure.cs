/*
 * An exception that carries a code plus Zh and En texts, and uses the code as its Message.
 */
using System;

namespace ObviVex
{
    internal sealed class UninstallFailure : Exception
    {
        public readonly string Code;
        public readonly string Zh;
        public readonly string En;

        /// <summary>
        /// The inner exception is optional and defaults to null.
        /// </summary>
        public UninstallFailure(string code, string zh, string en, Exception inner = null) : base(code, inner)
        {
            Code = code; Zh = zh; En = en;
        }
    }
}
