using System;
using System.IO;

namespace Priredor {
    // Where the saved sign-in and the markers beside it live: %LOCALAPPDATA%\Priredor.
    public static class StateStore {
        public static string Dir { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor"); } }
        // The sealed DeviceState (SecureState).
        public static string Path { get { return System.IO.Path.Combine(Dir, "state.dpapi"); } }
        // Written when an update hold gave the sign-in up: the email it belonged to.
        public static string UpdateCleared { get { return System.IO.Path.Combine(Dir, "update-cleared"); } }
    }
}
