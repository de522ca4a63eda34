/*
 * Loads the server's line list and rule data through Api using the session token, then calls Show,
 * and steps through an update with the helper service. LoadLines replaces Lines only when the
 * server returns a non-empty list, so a failed or empty fetch leaves the previous list in place,
 * and RefreshLines builds on its result to keep LinesV. The update methods run blocking helper
 * calls on the thread pool and turn the outcome into a short string code, where null means
 * success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>
        /// Returns false without calling the server when there is no token; when nodes is true,
        /// LoadNodes(false) runs before the lines request.
        /// </summary>
        public async Task<bool> LoadLines(bool nodes)
        {
            if (State == null || string.IsNullOrEmpty(State.Token))
            {
                return false;
            }

            if (nodes)
            {
                await LoadNodes(false);
            }

            try
            {
                Dictionary<string, object> data = await Api(new { action = "lines", token = State.Token }, false);
                List<ServerLine> lines = ServerLines.Parse(data);
                // An empty list counts as failure, so the earlier Lines, LinesV and linesFetched
                // stay as they were.
                if (lines.Count == 0)
                {
                    return false;
                }

                // Picks from the old list before it is replaced, so LastListedLine keeps the
                // previous entry matching IsPreferredLine; if none matches, the earlier LastListedLine is
                // kept.
                ServerLine last = Lines.FirstOrDefault(IsPreferredLine);
                if (last != null)
                {
                    LastListedLine = last;
                }

                Lines = lines;
                LinesListed = true;
                linesFetched = DateTime.UtcNow;
                LinesV = ServerLines.LinesVersion(data);
                Show(null, null);
                return true;
            }
            catch
            {
                // Any exception, including one from parsing, is logged with the number of lines
                // kept, and callers only see false.
                Log.Append("lines", "load failed; keeping " + Lines.Count + " lines");
                return false;
            }
        }

        /// <summary>
        /// After a successful load, version fills LinesV only if the response gave none. On
        /// failure, LinesV and linesFetched are reset only when the stored version equals the one
        /// passed: with LinesV "a" and version "a" both are cleared, while LinesV "b" is left
        /// untouched.
        /// </summary>
        public async Task RefreshLines(string version)
        {
            if (await LoadLines(false))
            {
                if (LinesV == null)
                {
                    LinesV = version;
                }

                return;
            }

            if (LinesV == version)
            {
                LinesV = null;
                linesFetched = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Nodes load with true first; lines then load with false, so nodes are not fetched twice.
        /// </summary>
        public async Task ReloadAll()
        {
            await LoadNodes(true);
            await LoadLines(false);
        }


        public async Task LoadRules()
        {
            if (State == null || string.IsNullOrEmpty(State.Token))
            {
                return;
            }

            try
            {
                Dictionary<string, object> data = await Api(new { action = "rules", token = State.Token }, false);
                object domains;
                // AiDomainCount changes only when ai_domains holds a list, and any error leaves it
                // unchanged without logging.
                if (data.TryGetValue("ai_domains", out domains) && domains is IList)
                {
                    AiDomainCount = ((IList)domains).Count;
                }

                Show(null, null);
            }
            catch
            {
            }
        }

        public async Task<string> PrepareUpdate()
        {
            try
            {
                HelperResult result = await Task.Run<HelperResult>(new Func<HelperResult>(RequestDisconnect));
                Dictionary<string, object> data = result.Data;
                // Returns "protection" unless the helper answers ok with protection off; an
                // exception is only logged and the reachability check still runs.
                if (!B(data, "ok") || B(data, "protection_active"))
                {
                    Log.Append("update", "protection not removed " + (S(data, "error") ?? ""));
                    return "protection";
                }
            }
            catch (Exception error)
            {
                Log.Append("update", "service not answering before the update " + error.GetType().Name);
            }

            bool online = await Task.Run<bool>(new Func<bool>(ReachableSoon));
            if (!online)
            {
                Log.Append("update", "offline after disconnect");
            }

            // null means the update can proceed; "offline" means ReachableSoon returned false.
            return online ? null : "offline";
        }

        public async Task<string> HoldUpdate()
        {
            if (Session == null)
            {
                return "no_session";
            }

            try
            {
                HelperResult result = await Task.Run<HelperResult>(new Func<HelperResult>(RequestUpdateHold));
                Dictionary<string, object> data = result.Data;
                if (B(data, "ok"))
                {
                    return null;
                }

                Log.Append("update", "hold refused " + (S(data, "error") ?? ""));
                // The helper's error text is passed through when present, otherwise "refused"; an
                // exception becomes "service".
                return S(data, "error") ?? "refused";
            }
            catch (Exception error)
            {
                Log.Append("update", "hold: service not answering " + error.GetType().Name);
                return "service";
            }
        }

        public async Task ReleaseUpdate(string session)
        {
            try
            {
                // A failed release is only logged, and nothing is thrown or returned to the
                // caller.
                HelperResult result = await Task.Run<HelperResult>(() => vpn.Call(new { op = "update_release", session_id = session }));
                Dictionary<string, object> data = result.Data;
                if (!B(data, "ok"))
                {
                    Log.Append("update", "hold not released " + (S(data, "error") ?? ""));
                }
            }
            catch (Exception error)
            {
                Log.Append("update", "hold not released " + error.GetType().Name);
            }
        }

    }
}
