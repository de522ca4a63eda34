using System;
using System.Collections.Generic;

namespace Priredor
{
    /// <summary>A connect that failed and is tried again on its own.</summary>
    public sealed class ConnectRetry
    {
        public int Attempt;
        public string Code;
        // When the next try starts; null when it is due now.
        public DateTime? Next;
    }

    /// <summary>What the home card says while a connect is being tried again.</summary>
    public static class ConnectRetrying
    {
        public static StatusLook Look(ConnectRetry retry)
        {
            return new StatusLook
            {
                Kind = StatusKind.Busy,
                Pill = "恢复中",
                Big = "正在补连 · 第 " + retry.Attempt + " 次",
                Desc = "上次没连上（" + retry.Code + "），蜂速会自己再试，断线保护保持开启；点「取消」就停下。",
                Actions = new[] { NextAction.Report },
                Code = retry.Code ?? "",
            };
        }

        // The note under the card: the code and when the next try starts.
        public static string Note(ConnectRetry retry, DateTime utcNow)
        {
            string when = retry.Next == null || retry.Next.Value <= utcNow ? "正在重试"
                : (int)Math.Ceiling((retry.Next.Value - utcNow).TotalSeconds) + " 秒后再试";
            return "编号 " + retry.Code + " · 第 " + retry.Attempt + " 次 · " + when;
        }
    }

    /// <summary>
    /// A tunnel that keeps dropping: after a few breaks close together, reconnecting again won't
    /// help, so the caller holds off instead, until no break is left inside the window.
    /// </summary>
    public sealed class ReconnectFlap
    {
        public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
        public const int Breaks = 3;
        readonly List<DateTime> breaks = new List<DateTime>();

        // One more break; true when it makes the tunnel one that keeps dropping.
        public bool Hold(DateTime utcNow)
        {
            breaks.RemoveAll(t => utcNow - t > Window);
            breaks.Add(utcNow);
            return breaks.Count >= Breaks;
        }

        // A good renewal: true once no recent break is left, so a held warning is not replaced by
        // a single good renewal.
        public bool Healthy(DateTime utcNow)
        {
            breaks.RemoveAll(t => utcNow - t > Window);
            return breaks.Count == 0;
        }

        public void Reset() { breaks.Clear(); }
    }

    /// <summary>
    /// The same connect error over and over: from the third time in a row the retries slow down
    /// (seconds, doubling to at most five minutes); any other error starts over.
    /// </summary>
    public sealed class SameErrorPace
    {
        string code;
        int count;

        public double? Note(string error, DateTime utcNow)
        {
            if (error == code) count++; else { code = error; count = 1; }
            if (count < 3) return null;
            return Math.Min(300, 60 * Math.Pow(2, count - 3));
        }

        public void Reset() { code = null; count = 0; }
    }
}
