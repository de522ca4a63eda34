using System.Collections.Generic;

namespace Priredor {
  // The checks card folded: all well, or only the checks that are not.
  public sealed class ClaudeCheckSummary {
    public bool AllOK;
    public List<ClaudeCheck> Shown;
  }
}
