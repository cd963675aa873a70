// Stand-in for a named Windows event (System.Threading.EventWaitHandle): Mono keeps named wait handles inside one
// process. Compiled into the logbook only when not building on Windows. A named event is a folder under
// <LocalApplicationData>/EventWaitHandles with a small file per process that created it, named by its process id
// and holding its state (0 or 1). Set signals every such process that is still running; each creator waits on its
// own file and removes it when disposed. Mono's named mutexes do not reach other processes either, so a new creator
// starts unsignalled even while an old one, already signalled, is still ending. Only manual-reset events are used.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.Threading {
 internal sealed class EventWaitHandle : IDisposable {
  readonly string dir, own;
  EventWaitHandle(string dir) { this.dir=dir; }
  public EventWaitHandle(bool initialState, EventResetMode mode, string name) : this(Folder(name)) {
   Directory.CreateDirectory(dir); own=Path.Combine(dir,Process.GetCurrentProcess().Id.ToString()); File.WriteAllText(own,initialState?"1":"0");
  }
  static string Folder(string name) {
   return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EventWaitHandles",name.Replace('\\','_').Replace('/','_'));
  }
  static bool Running(string file) {
   try { using(Process.GetProcessById(int.Parse(Path.GetFileName(file)))) return true; } catch(ArgumentException) { return false; }
  }
  string[] Creators() { return Directory.Exists(dir)?Directory.GetFiles(dir).Where(Running).ToArray():new string[0]; }
  public static EventWaitHandle OpenExisting(string name) {
   var handle=new EventWaitHandle(Folder(name)); if(handle.Creators().Length==0) throw new WaitHandleCannotBeOpenedException();
   return handle;
  }
  public bool Set() { foreach(var file in Creators()) File.WriteAllText(file,"1"); return true; }
  public bool WaitOne(int millisecondsTimeout) {
   for(var end=DateTime.UtcNow.AddMilliseconds(millisecondsTimeout); File.ReadAllText(own)!="1"; Thread.Sleep(50)) if(DateTime.UtcNow>=end) return false;
   return true;
  }
  public void Dispose() { if(own!=null) File.Delete(own); }
 }
}
