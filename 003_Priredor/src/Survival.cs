using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Priredor {
    /// <summary>The survival board (存活榜): the request, the reading of its reply and its texts.</summary>
    public static class Survival {
        public sealed class Result {
            public SurvivalBoard Board;
            public string ErrorCode;
        }

        // The board is the same for everyone, so the request carries no token.
        public static object Request() { return new { action = "survival" }; }

        // Asks quietly: a failure is shown on the board dialog, not as the window's error.
        public static async Task<Result> Load(Connection link) {
            var result = new Result { ErrorCode = "" };
            try {
                var reply = await link.Api(Request(), true);
                result.Board = Parse(reply);
                if (result.Board == null) result.ErrorCode = AccountPolicy.Text(reply, "error") ?? "invalid_reply";
            }
            catch (ServerError e) { result.ErrorCode = e.Name; }
            catch (Exception e) { result.ErrorCode = e.GetType().Name; }
            if (result.Board == null) link.Log.Append("survival", "存活榜 not read: " + result.ErrorCode);
            return result;
        }

        /// <summary>
        /// Reads {"rows":[{"name","days","note","dead"}]}; null for an error or a reply without rows.
        /// Rows without a name or with negative days are skipped; the rest are ranked by days, most
        /// first, keeping the server's order among equals.
        /// </summary>
        public static SurvivalBoard Parse(Dictionary<string, object> reply) {
            object raw;
            if (reply == null || AccountPolicy.Text(reply, "error") != null || !reply.TryGetValue("rows", out raw) || !(raw is IList)) return null;
            var rows = new List<SurvivalBoard.Row>();
            foreach (var item in ((IList)raw).OfType<Dictionary<string, object>>()) {
                string name = (AccountPolicy.Text(item, "name") ?? "").Trim();
                int days;
                object d, dead;
                try { days = item.TryGetValue("days", out d) ? Convert.ToInt32(d, CultureInfo.InvariantCulture) : -1; } catch { continue; }
                if (name == "" || days < 0) continue;
                rows.Add(new SurvivalBoard.Row {
                    Name = name, Days = days, Note = (AccountPolicy.Text(item, "note") ?? "").Trim(),
                    Dead = item.TryGetValue("dead", out dead) && dead is bool && (bool)dead
                });
            }
            var board = new SurvivalBoard { Rows = rows.OrderByDescending(r => r.Days).ToList() };
            for (int i = 0; i < board.Rows.Count; i++) board.Rows[i].Rank = i + 1;
            return board;
        }

        public static string Totals(SurvivalBoard board) {
            int dead = board.Rows.Count(r => r.Dead);
            return "榜上 " + board.Rows.Count + " 个号 · 存活 " + (board.Rows.Count - dead) + " 个 · 阵亡 " + dead + " 个";
        }

        public static string Failure(string code) {
            switch (code) {
                case "not_found": return "存活榜还没有开放。";
                case "unauthorized": return "登录已失效，请重新登录后再看。";
                default: return "存活榜暂时读取不到，请稍后再试。";
            }
        }
    }
}
