// Stand-in for Windows' account identity (System.Security.Principal.WindowsIdentity): Mono throws
// NotImplementedException for WindowsIdentity.User. Compiled into the logbook only when not building on Windows.
// The account's SID is made from the Unix user id (S-1-22-1-<uid>); a token is read as a uid.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
 internal sealed class WindowsIdentity : IDisposable {
  [DllImport("libc")] static extern uint getuid();
  readonly long uid;
  /// <summary>
  /// A zero token gives uid 0 here; Windows throws ArgumentException.
  /// </summary>
  public WindowsIdentity(IntPtr token) { uid=token.ToInt64(); }
  public static WindowsIdentity GetCurrent() { return new WindowsIdentity(new IntPtr(getuid())); }
  public SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-"+uid); } }
  public void Dispose() { }
 }
}
