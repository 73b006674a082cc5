using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Flare.Credentials {
 /// <summary>
 /// The local pipe between Flare.exe and the broker. Each message is a 4-byte little-endian length
 /// and UTF-8 JSON. The client proves the server by the pipe's owner (only SYSTEM can create a pipe
 /// owned by SYSTEM) and sends the broker's hash, which the server checks against its own
 /// executable; the server checks that the caller runs the bound client. The caller's SID comes
 /// from impersonating the pipe client, never from the request.
 /// </summary>
 internal sealed class BrokerPipe : IDisposable {
  /// <summary>
  /// Caps one frame at 41,943,040 bytes. The serializer's MaxJsonLength uses the same number, so
  /// the length check and the JSON limit stay in step.
  /// </summary>
  const int FrameLimit = 40 * 1024 * 1024;
  readonly string pipeName, clientPath, clientHash, stableId; readonly BrokerOperations operations; string serverHash;
  readonly CancellationTokenSource stop = new CancellationTokenSource(); Thread worker;
  [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint processId);
  internal BrokerPipe(string pipeName, string clientPath, string clientHash, BrokerOperations operations, string stableId) { this.pipeName = pipeName; this.clientPath = Path.GetFullPath(clientPath); this.clientHash = clientHash; this.operations = operations; this.stableId = stableId; }
  static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = FrameLimit, RecursionLimit = 48 }; }
  /// <summary>
  /// Read decodes the 4-byte prefix with the same BitConverter call, so both ends must share byte
  /// order.
  /// </summary>
  static void Write(Stream stream, byte[] data) { stream.Write(BitConverter.GetBytes(data.Length), 0, 4); stream.Write(data, 0, data.Length); stream.Flush(); }
  static byte[] Read(Stream stream) {
   byte[] length = Exactly(stream, 4); int size = BitConverter.ToInt32(length, 0);
   // A prefix with the high bit set reads as negative and is refused with zero, so an empty frame
   // never reaches the JSON parser.
   if (size < 1 || size > FrameLimit) throw new InvalidDataException("Invalid broker frame.");
   return Exactly(stream, size);
  }
  /// <summary>
  /// Stream.Read may return fewer bytes than asked, so this loops until the count is met. A return
  /// of 0 means the peer closed mid-frame.
  /// </summary>
  static byte[] Exactly(Stream stream, int count) { byte[] data = new byte[count]; for (int done = 0, read; done < count; done += read) if ((read = stream.Read(data, done, count - done)) <= 0) throw new EndOfStreamException("Broker frame ended early."); return data; }
  /// <summary>
  /// The process at the other end must run exactly the expected file, and the file must still hash
  /// to the value recorded when the binding was made.
  /// </summary>
  static void Peer(uint processId, string path, string hash) {
   // The running image path is made absolute and compared without case. The file is hashed again
   // on every call, so a client replaced after setup is refused.
   string running; using (Process process = Process.GetProcessById((int)processId)) running = Path.GetFullPath(process.MainModule.FileName);
   if (!string.Equals(running, path, StringComparison.OrdinalIgnoreCase) || Wire.Hash(File.ReadAllBytes(running)) != hash) throw new UnauthorizedAccessException("Unexpected pipe peer.");
  }
  internal void Start() {
   if (worker != null) throw new InvalidOperationException("Pipe already started.");
   // Hashed once at start. Clients send the hash they expect, and Handle refuses a request
   // carrying any other value.
   using (Process self = Process.GetCurrentProcess()) serverHash = Wire.Hash(File.ReadAllBytes(self.MainModule.FileName));
   // SYSTEM owns the pipe; interactive users may only connect, read and write.
   var security = new PipeSecurity(); security.SetOwner(new SecurityIdentifier("S-1-5-18"));
   security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-18"), PipeAccessRights.FullControl, AccessControlType.Allow));
   security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-5-4"), PipeAccessRights.ReadWrite, AccessControlType.Allow));
   // The first instance is created here rather than on the worker, so a creation failure throws
   // out of Start. Only one instance exists at a time, so connections are served one by one.
   var first = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
   worker = new Thread(() => Serve(first, security)) { IsBackground = true, Name = "Flare broker pipe" }; worker.Start();
  }
  void Serve(NamedPipeServerStream server, PipeSecurity security) {
   while (!stop.IsCancellationRequested) {
    try {
     using (server) {
      // Cancelling the token makes Wait throw, which the outer catch turns into a return.
      server.WaitForConnectionAsync(stop.Token).Wait();
      byte[] reply;
      // Any failure in reading or handling still gets a reply. UnauthorizedAccessException becomes
      // "refused" and everything else "failed", so no error text reaches the client.
      try { reply = Handle(server, Read(server)); }
      catch (Exception error) { reply = Encoding.UTF8.GetBytes(Json().Serialize(new Dictionary<string, object> { {"brokerError", error is UnauthorizedAccessException ? "refused" : "failed"} })); }
      // Waits until the client has read the reply before the using block disposes the instance.
      Write(server, reply); server.WaitForPipeDrain();
     }
    } catch (Exception) { if (stop.IsCancellationRequested) return; }
    if (stop.IsCancellationRequested) return;
    server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
   }
  }
  byte[] Handle(NamedPipeServerStream server, byte[] frame) {
   // The process id comes from the kernel, and the peer is checked before any request byte is
   // parsed.
   uint client; if (!GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out client)) throw new UnauthorizedAccessException("Pipe client unknown.");
   Peer(client, clientPath, clientHash);
   var request = Json().Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(frame));
   // Five entries, each read by name, means no extra keys. A missing key throws
   // KeyNotFoundException and is answered "failed".
   if (request == null || request.Count != 5 || !Equals(request["stableId"], stableId) || !Equals(request["serverHash"], serverHash) || !(request["operation"] is string)) throw new UnauthorizedAccessException("Pipe request is for another installation or broker.");
   var args = request["args"] as Dictionary<string, object>; object payload = request["payload"];
   if (args == null || (payload != null && !(payload is string))) throw new InvalidDataException("Invalid pipe request.");
   // The client connects at Identification level, which is enough to read its user SID while
   // impersonating.
   string sid = null; server.RunAsClient(() => { using (WindowsIdentity caller = WindowsIdentity.GetCurrent()) sid = caller.User.Value; });
   return operations.Execute(sid, (string)request["operation"], args, payload == null ? null : Convert.FromBase64String((string)payload));
  }
  internal static byte[] Call(string pipeName, string serverPath, string serverHash, string operation, Dictionary<string, object> args, byte[] payload, string stableId) {
   // Identification lets the server learn who is calling without acting as the caller.
   using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification)) {
    pipe.Connect(5000);
    // The owner is checked before anything is sent, so a pipe not owned by SYSTEM never receives a
    // request.
    if (!new SecurityIdentifier("S-1-5-18").Equals(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)))) throw new UnauthorizedAccessException("Pipe server is not SYSTEM.");
    Write(pipe, Encoding.UTF8.GetBytes(Json().Serialize(new Dictionary<string, object> { {"stableId",stableId},{"serverHash",serverHash},{"operation",operation},{"args",args ?? new Dictionary<string, object>()},{"payload",payload == null ? null : Convert.ToBase64String(payload)} })));
    return Read(pipe);
   }
  }
  /// <summary>
  /// The worker is a background thread, so if Join times out after 5 seconds it still does not keep
  /// the process alive.
  /// </summary>
  public void Dispose() { stop.Cancel(); if (worker != null) { worker.Join(5000); worker = null; } }
 }
}
