using System;
using System.IO;
using System.Security.Cryptography;

namespace Priredor {
  // Removes the folders earlier versions wrote for mail and its browser.
  public static class LegacyMail {
    public static void Clean(string root = null) {
      root = root ?? Path.Combine(Environment.GetFolderPath(
                      Environment.SpecialFolder.LocalApplicationData), "Priredor");
      // Each folder is tried on its own so one held folder does not stop the rest.
      foreach (var name in new[] { "mail-secrets", "mail", "browser" }) {
        try {
          string d = Path.Combine(root, name);
          // Deletes recursively and outright, not to the bin.
          if (Directory.Exists(d)) Directory.Delete(d, true);
        } catch { } // holding it is of no consequence
      }
    }
  }
}
