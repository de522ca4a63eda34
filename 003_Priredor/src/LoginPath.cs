using System;
using System.Threading;

namespace Priredor {
  // What stands before a line's sign-in: nothing, or a Turnstile check a person has to pass.
  public enum LoginGates { None, Turnstile }

  // How a line gets connected for a Claude account: quietly through the connection (Sdk), or
  // through the sign-in screen, where a person can pass the line's Turnstile check.
  public sealed class LoginPath {
    public bool Sdk;
    public string Name { get { return Sdk ? "sdk" : "sign-in screen"; } }

    // Quietly when the connection can and nobody has to pass a check: no Turnstile, or a
    // session already open that passed it.
    public static LoginPath Choose(bool turnstile, bool hasSession, ClaudeSDK sdk) {
      return new LoginPath { Sdk = sdk != null && (!turnstile || hasSession) };
    }
  }

  // The connection as the Claude tab waits on it.
  public sealed class ClaudeSDK {
    public enum State { IDLE, CONNECTING, CONNECTED }
    readonly Func<State> now;
    public ClaudeSDK(Func<State> now) { this.now = now; }

    // True once the state is reached, false after the wait (a minute by default).
    public bool WaitFor(State state, int waitMs = 60000) {
      var until = DateTime.UtcNow.AddMilliseconds(waitMs);
      while (now() != state) {
        if (DateTime.UtcNow >= until) return false;
        Thread.Sleep(250);
      }
      return true;
    }
  }
}
