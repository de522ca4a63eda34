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
