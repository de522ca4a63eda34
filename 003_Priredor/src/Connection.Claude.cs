using System;
using System.IO;
using System.Threading.Tasks;

namespace Priredor {
    // What the Claude tab asks of the connection.
    public sealed partial class Connection {
        // The connection's state as the Claude tab waits on it.
        public ClaudeSDK Sdk {
            get {
                return new ClaudeSDK(() => Phase == UIPhase.Connected ? ClaudeSDK.State.CONNECTED
                    : Connecting ? ClaudeSDK.State.CONNECTING : ClaudeSDK.State.IDLE);
            }
        }

        // The command-line Claude's limits, asked by the core with the login Claude Code keeps.
        // `home`: Claude Code's folder, the user's .claude when none is named.
        public Task<HelperResult> ClaudeUsage(string home = null) {
            string login = Path.Combine(home ?? ClaudeTerminal.Standard().Home, ".credentials.json");
            return bridge.CallAsync(new GoBridge.Dict { { "action", "claude_usage" }, { "credentials", login } });
        }

        // Quits Claude Desktop and waits until it is gone: (it was running, why it is still open
        // or null).
        public Task<Tuple<bool, string>> CloseClaudeSurely() {
            return Task.Run(() => {
                var app = new ClaudeDesktopApp();
                bool was = app.Running;
                if (was && !app.Quit(TimeSpan.FromSeconds(10))) {
                    Log.Append("claude", "could not quit Claude Desktop");
                    return Tuple.Create(true, "Claude 没能关掉，请手动退出后再试。");
                }
                return Tuple.Create(was, (string)null);
            });
        }
    }
}
