/*
 * Plain data for one install attempt: StepBatch holds the attempt's context, a StepEntry list of
 * step outcomes, and HealthEntry records like the ones DefenderLog.Health builds from Defender
 * detections.
 */
using System;
using System.Collections.Generic;

namespace Priredor
{
    // 一次安装尝试传回控制台的脱敏记录
    public sealed class StepBatch
    {
        public string Install;
        public string Source;
        public string Version;
        public bool Upgrade;
        public string Platform = "windows";
        public string Os = "";
        public string Av = "";
        public string Security = "";
        public string Machine = "";
        public int Attempt = 1;
        public List<StepEntry> Steps = new List<StepEntry>();
        // 这一趟被拦下了什么
        public List<HealthEntry> Health = new List<HealthEntry>();
    }

    public sealed class StepEntry
    {
        public string Step;
        public long At;
        public bool Ok;
        public int Ms;
        public string Cause = "";
        public string Code = "";
    }

    public sealed class HealthEntry
    {
        // 查哪一项（native_check）
        public string Check;
        // blocked / missing
        public string State;
        /// <summary>
        /// DefenderLog.Health fills this with whole seconds since the Unix epoch and drops any
        /// entry at or before it.
        /// </summary>
        public long At;
        public string Culprit = "unknown";
        // blocked 时是脱敏后的拦截文本
        public string Detail = "";
    }
}
