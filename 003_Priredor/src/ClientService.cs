using System.Collections.Generic;
using System.Threading.Tasks;

namespace Priredor {
    // The installed BrinoTra service, reached over its pipe for one request at a time.
    public static class ClientService {
        public const int StopTries = 3;

        // The service's answer (its error included), or null when the service could not be reached.
        public static Dictionary<string, object> InstalledSend(Dictionary<string, object> request) {
            try { return new ServiceBridge().Call(request).Data; }
            catch { return null; }
        }

        public static Task<Dictionary<string, object>> InstalledSendAsync(Dictionary<string, object> request) {
            return Task.Run(() => InstalledSend(request));
        }

        // Ends the service's session, retrying a refusal or no answer; true once it is down.
        public static async Task<bool> StopWithRetry(ClientLog log, bool quitting) {
            for (int attempt = 1; attempt <= StopTries; attempt++) {
                Dictionary<string, object> reply = await InstalledSendAsync(new Dictionary<string, object> { { "action", "disconnect" } });
                object ok;
                if (reply != null && reply.TryGetValue("ok", out ok) && ok is bool && (bool)ok) return true;
                log.Append("disconnect", (quitting ? "quit: " : "") + "service stop " + attempt + " failed " + (reply == null ? "no answer" : AccountPolicy.Text(reply, "error")));
                if (attempt < StopTries) await Task.Delay(1000 * attempt);
            }
            return false;
        }
    }
}
