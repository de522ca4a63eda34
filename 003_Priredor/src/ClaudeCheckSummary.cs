using System.Collections.Generic;
using System.Linq;

namespace Priredor {
  // The checks card folded: all well, or only the checks that are not.
  public sealed class ClaudeCheckSummary {
    public bool AllOK;
    public List<ClaudeCheck> Shown;
  }

  public static class ClaudeLook {
    public static ClaudeCheckSummary Summary(List<ClaudeCheck> checks) {
      var bad = checks.Where(c => c.State != CheckState.Ok).ToList();
      return new ClaudeCheckSummary { AllOK = bad.Count == 0, Shown = bad };
    }
  }
}
