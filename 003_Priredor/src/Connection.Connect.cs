using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Priredor
{
    // The connect job's small pieces that the kept Connection files call: the status the API
    // path publishes, the busy gate of a line switch, and the starts the window hands on.
    public sealed partial class Connection
    {
        // Whether the status line carries the lease's expiry; an API failure hides it.
        public bool ExposeLease;
        public string LeaseStatus = "";
        public DateTime? FreeTierCheckedAt;

        // The service's own word on its network protection, as the last status gave it.
        public bool ProtectionActive
        {
            get { return B(LatestLocal, "protection_active"); }
            set { if (LatestLocal != null) LatestLocal["protection_active"] = value; }
        }

        // The lease's expiry as shown, or nothing while it is hidden.
        void UpdateStatus(string lease)
        {
            LeaseStatus = ExposeLease ? lease ?? "" : "";
        }

        void PublishStatus()
        {
            if (Changed != null) Changed();
        }

        // An answer came back, so the server is reachable again.
        void Restore()
        {
            AuthUnreachable = false;
        }

        // The words for an error code, or the code itself when it has none.
        string Line(string code)
        {
            return ErrorCopy.Text(code) ?? ServiceTrouble.Text(code) ?? code;
        }

        bool IsCurrentLine(ServerLine line)
        {
            return line != null && line.Id == Prefs.Line;
        }

        // Holds Busy for a step the window runs itself; the detail it names is cleared at the end.
        public BusyGate GateBusy()
        {
            return new BusyGate(this);
        }

        public sealed class BusyGate : IDisposable
        {
            readonly Connection link;
            public string ClearDetail;

            internal BusyGate(Connection link)
            {
                this.link = link;
                link.Busy = true;
                link.Show();
            }

            public void Dispose()
            {
                link.Busy = false;
                if (ClearDetail != null && link.Detail == ClearDetail) link.Detail = "";
                link.Show();
            }
        }

        // Starts a connect without waiting for it; its outcome shows through Changed.
        public void StartConnect()
        {
            Task connect = Connect();
        }

        // The service's status read again, so the card shows the line as it truly is.
        public async Task LoadStatus()
        {
            await Status();
            Show();
        }

        // Puts the session on the given line with no question asked: a switch when connected
        // elsewhere, else a connect there. True once the service reports it connected.
        public async Task<bool> ConnectSilent(ServerLine line)
        {
            if (line == null) return false;
            if (Session != null && line.Id != Prefs.Line) await SwitchLine(line.Id);
            else if (Session == null)
            {
                Prefs.Line = line.Id;
                await Connect();
            }
            return Session != null && Prefs.Line == line.Id && IsConnected(LatestLocal);
        }

        // Waits, off the window's thread, up to a minute for a verified session on the line.
        public bool WaitLineConnected(ServerLine line)
        {
            for (int i = 0; i < 120; i++)
            {
                if (line != null && Prefs.Line == line.Id && Session != null && !Connecting && IsConnected(LatestLocal))
                    return true;
                System.Threading.Thread.Sleep(500);
            }
            return false;
        }

        // The person confirmed the free line's limits before this connect.
        public void FreeTierCheckPassed()
        {
            FreeTierCheckedAt = Clock();
            Log.Append("connect", "free line limits confirmed");
        }
    }
}
