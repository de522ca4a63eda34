// Stand-in for System.IO.Pipes.NamedPipeServerStream over a handle from CreateNamedPipe,
// compiled only off Windows: Mono cannot wrap a native pipe handle. The stand-in CreateNamedPipe
// (stubs/native/winstub.c) hands out a handle that names the pipe; this class serves that name
// with Mono's own named pipe (a Unix socket in $TMPDIR), which Mono's NamedPipeClientStream
// reaches. RunAsClient marks the thread as impersonating, for the WindowsIdentity stand-in.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace System.IO.Pipes {
    public sealed class NamedPipeServerStream : Stream {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern int WinStubPipeName(IntPtr handle, StringBuilder name, int size);
        readonly Stream inner;
        public SafePipeHandle SafePipeHandle { get; }

        public NamedPipeServerStream(PipeDirection direction, bool isAsync, bool isConnected, SafePipeHandle handle) {
            var name = new StringBuilder(260);
            if (WinStubPipeName(handle.DangerousGetHandle(), name, name.Capacity) != 0) throw new ArgumentException("Invalid pipe handle.", nameof(handle));
            var real = typeof(PipeStream).Assembly.GetType("System.IO.Pipes.NamedPipeServerStream", true);
            inner = (Stream)Activator.CreateInstance(real, name.ToString().Replace(@"\\.\pipe\", ""), direction, 4, PipeTransmissionMode.Byte,
                isAsync ? PipeOptions.Asynchronous : PipeOptions.None, 16384, 16384);
            SafePipeHandle = handle;
        }

        object Call(string method, params object[] args) {
            try { return inner.GetType().GetMethod(method, Array.ConvertAll(args, a => a.GetType())).Invoke(inner, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
        public void WaitForConnection() => Call("WaitForConnection");
        public void RunAsClient(PipeStreamImpersonationWorker worker) =>
            Call("RunAsClient", new PipeStreamImpersonationWorker(() => {
                Security.Principal.WindowsIdentity.ImpersonatingClient = true;
                try { worker(); } finally { Security.Principal.WindowsIdentity.ImpersonatingClient = false; }
            }));

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int ReadByte() => inner.ReadByte();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
