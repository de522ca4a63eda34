using System;

namespace Priredor {
  // A sign-in that cannot finish, carrying the code that names it.
  public sealed class ClaudeProfileException : Exception {
    public readonly string Detail;
    /// <summary>
    /// The code is the message; the detail is extra and may be null.
    /// </summary>
    public ClaudeProfileException(string code, string detail = null) : base(code) { Detail = detail; }
  }

  // The person closed the web window or dialog before it was done: an answer, not a failure.
  public sealed class ClaudeCancelled : Exception {
    public ClaudeCancelled() : base("cancelled") { }
  }

  // The account in use has no live profile to be written back to its store before a switch.
  public sealed class ClaudeWriteBackMissing : Exception {
    public ClaudeWriteBackMissing(string id) : base("no live profile to keep for " + id) { }
  }

  // What the login window reports back.
  public sealed class ClaudeSignIn {
    /// <summary>
    /// Set by the login window after sign-in.
    /// </summary>
    public string Kind;
    public string Other;

    // Known, and the account Claude holds is the one it should be (or none).
    public static bool Exact(ClaudeSignIn s) { return s != null && s.Kind != "other" && s.Kind != "duplicate"; }
  }
}
