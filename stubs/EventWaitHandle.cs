// Stand-in for a named Windows event (System.Threading.EventWaitHandle): Mono keeps named wait handles inside one
// process. Compiled into the logbook only when not building on Windows. A named event is a small file under
// <LocalApplicationData>/EventWaitHandles holding its creator's process id and its state (0 or 1); it is gone when
// its creator disposes it (while it still owns the file) or has ended. Only manual-reset events are used.
using System.Diagnostics;
using System.IO;

namespace System.Threading {
 internal sealed class EventWaitHandle : IDisposable {
  readonly string file; readonly bool owner;
  EventWaitHandle(string file) { this.file=file; }
  public EventWaitHandle(bool initialState, EventResetMode mode, string name) {
   file=FileFor(name); if(Alive(file)) return;
   owner=true; File.WriteAllText(file,Process.GetCurrentProcess().Id+" "+(initialState?"1":"0"));
  }
  static string FileFor(string name) {
   var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EventWaitHandles"); Directory.CreateDirectory(dir);
   return Path.Combine(dir,name.Replace('\\','_').Replace('/','_'));
  }
  static string[] Read(string file) { try { var s=File.ReadAllText(file).Split(' '); return s.Length==2?s:null; } catch(IOException) { return null; } }
  static bool Alive(string file) {
   var state=Read(file); if(state==null) return false;
   try { using(Process.GetProcessById(int.Parse(state[0]))) return true; } catch(ArgumentException) { return false; }
  }
  public static EventWaitHandle OpenExisting(string name) {
   var file=FileFor(name); if(!Alive(file)) throw new WaitHandleCannotBeOpenedException();
   return new EventWaitHandle(file);
  }
  public bool Set() { var state=Read(file); if(state==null) return false; File.WriteAllText(file,state[0]+" 1"); return true; }
  public bool WaitOne(int millisecondsTimeout) {
   var end=DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
   while(true) { var state=Read(file); if(state!=null && state[1]=="1") return true; if(DateTime.UtcNow>=end) return false; Thread.Sleep(50); }
  }
  public void Dispose() { var state=Read(file); if(owner && state!=null && state[0]==Process.GetCurrentProcess().Id.ToString()) File.Delete(file); }
 }
}
