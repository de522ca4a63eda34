namespace ObviVex {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Priredor;

    /// <summary>Workstation→admin step log for the failure report (plan §9).
    /// Instant steps are Note/Fail; a timed Begin is closed by the next Begin or by Entries(). Thread-safe so the service's post-WFP resync in Task.Run cannot race the controller's writes.</summary>
    internal sealed class StepLog {
        private readonly List<StepEntry> list = new List<StepEntry>();
        private readonly Func<DateTime> clock;
        private DateTime started;
        private bool timing;
        /// <summary>
        /// The clock is injectable; without one, UTC time is used so that Ms is not skewed by local
        /// time changes.
        /// </summary>
        public StepLog(Func<DateTime> clock = null) { this.clock = clock ?? (() => DateTime.UtcNow); }

        public void Begin(string step) {
            lock (list) {
                // Closing first keeps one timed step at a time, so the previous Begin gets its Ms
                // before the new entry is added.
                Close();
                var now = clock();
                list.Add(new StepEntry { Step = step, At = StepReport.Unix(now), Ok = true });
                started = now; timing = true;
            }
        }
        public void Note(string step, bool ok, string cause, string code) {
            lock (list) { Close(); list.Add(new StepEntry { Step = step, At = StepReport.Unix(clock()), Ok = ok, Cause = cause ?? "", Code = code ?? "" }); }
        }
        /// <summary>Mark the current (last) step failed. No-op on an empty log: a guard, not a throw.</summary>
        public void Fail(string cause, string code) {
            lock (list) {
                if (list.Count == 0) return;
                // Fail may land on a Note entry; Close then only times it if a Begin is still
                // open.
                StepEntry e = list[list.Count - 1]; e.Ok = false; e.Cause = cause ?? ""; e.Code = code ?? ""; Close();
            }
        }
        private void Close() {
            if (!timing || list.Count == 0) return;
            // Unbounded on a changed local clock went through OverflowException to the gui fallback.
            list[list.Count - 1].Ms = (int)Math.Max(0, Math.Min(3600000.0, (clock() - started).TotalMilliseconds));
            timing = false;
        }
        /// <summary>Snapshot copies: the persisted lastsetup.&lt;alias&gt;.json must not see a later entry's Ms/Ok mutation.</summary>
        public List<StepEntry> Entries() {
            // Close runs before copying, so an open step reports its elapsed time so far.
            lock (list) { Close(); return list.Select(e => new StepEntry { Step = e.Step, At = e.At, Ok = e.Ok, Cause = e.Cause, Code = e.Code, Ms = e.Ms }).ToList(); }
        }
    }
}
