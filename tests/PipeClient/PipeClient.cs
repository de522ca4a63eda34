// Test helper: sends one request to the service over \\.\pipe\BrinoTra.v1 as the client does
// (one JSON line out, one JSON line back) and prints the reply. It runs as a program of its own
// so that the pipe is looked for in the TMPDIR of the stand-in Windows it is started in.
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

static class PipeClient {
    static int Main(string[] args) {
        using (var pipe = new NamedPipeClientStream(".", "BrinoTra.v1", PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation)) {
            pipe.Connect(10000);
            var request = Encoding.UTF8.GetBytes(args[0] + "\n");
            pipe.Write(request, 0, request.Length);
            pipe.Flush();
            Console.WriteLine(new StreamReader(pipe, Encoding.UTF8).ReadLine());
        }
        return 0;
    }
}
