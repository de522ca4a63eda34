// Stand-in for Windows' schtasks.exe (the task scheduler's command line), run through the script
// stubs/bin/schtasks.exe. A task is its XML definition, kept as <WINSTATE>/tasks/<name>.xml with
// the folder separators of its name as folders. Verbs: /Create /TN name /XML file [/F],
// /Delete /TN name [/F], /Query /TN name; exit codes as schtasks.exe's.
using System;
using System.IO;

static class Schtasks {
    static int Main(string[] args) {
        string verb = args.Length > 0 ? args[0].ToUpperInvariant() : "", name = Option(args, "/TN"), xml = Option(args, "/XML");
        if (name == null) return Fail("ERROR: Invalid syntax. Mandatory option '/TN' is missing.");
        var state = Environment.GetEnvironmentVariable("WINSTATE");
        var file = Path.Combine(string.IsNullOrEmpty(state) ? Path.Combine(Path.GetTempPath(), "winstate") : state,
            "tasks", name.Trim('\\').Replace('\\', '/') + ".xml");
        switch (verb) {
            case "/CREATE":
                if (xml == null || !File.Exists(xml)) return Fail("ERROR: The system cannot find the file specified.");
                if (File.Exists(file) && Array.IndexOf(args, "/F") < 0) return Fail("ERROR: Cannot create a file when that file already exists.");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.Copy(xml, file, true);
                Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" has successfully been created.");
                return 0;
            case "/DELETE":
                if (!File.Exists(file)) return Fail("ERROR: The system cannot find the file specified.");
                File.Delete(file);
                Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" was successfully deleted.");
                return 0;
            case "/QUERY":
                if (!File.Exists(file)) return Fail("ERROR: The system cannot find the file specified.");
                Console.WriteLine("TaskName: \\" + name.Trim('\\') + "\nStatus:   Ready");
                return 0;
        }
        return Fail("ERROR: Invalid argument/option - '" + verb + "'.");
    }

    static string Option(string[] args, string key) {
        int i = Array.FindIndex(args, a => a.Equals(key, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    static int Fail(string message) { Console.Error.WriteLine(message); return 1; }
}
