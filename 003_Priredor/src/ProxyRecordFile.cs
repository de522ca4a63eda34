/*
 * Pairs a version number with a list of proxy records.
 */
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace Priredor
{
    public sealed class ProxyRecordFile
    {
        public int version = 1;
        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        public List<ProxyRecord> records = new List<ProxyRecord>();
    }
}
