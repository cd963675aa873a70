// Stand-in for Outlook, a host program that the mail worker reaches through COM (Marshal.GetActiveObject), which
// Mono cannot do. Compiled into the logbook only when not building on Windows. The mailbox is a folder:
// <LocalApplicationData>/Outlook/<default folder number>/<EntryID>.json, one mail item each (16 Drafts, 4 Outbox,
// 5 Sent Items); a file named "offline" there puts Outlook offline. Saving puts an item in Drafts, sending moves
// it to Sent Items with Sent true. Nothing leaves this machine.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Runtime.InteropServices {
 internal static class Marshal {
  public static object GetActiveObject(string progID) {
   if(progID!="Outlook.Application") throw new COMException("Operation unavailable",unchecked((int)0x800401E3));
   return new OutlookStandIn.Application();
  }
  public static bool IsComObject(object o) { return false; }
  /// <summary>
  /// Always 0 in this stub, while .NET throws ArgumentException for an object that is not a COM
  /// object.
  /// </summary>
  public static int ReleaseComObject(object o) { return 0; }
 }
}

namespace OutlookStandIn {
 internal sealed class Application {
  public static readonly string Store=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Outlook");
  public Namespace GetNamespace(string type) { return new Namespace(); }
  /// <summary>
  /// The type argument is ignored, and a mail item always comes back.
  /// </summary>
  public MailItem CreateItem(int type) { return new MailItem(); }
 }

 internal sealed class Namespace {
  public bool Offline { get { return File.Exists(Path.Combine(Application.Store,"offline")); } }
  public Folder GetDefaultFolder(int kind) { return new Folder(kind); }
  public MailItem GetItemFromID(string entryID, string storeID) {
   foreach(var kind in new[]{16,4,5}) { var item=new Folder(kind).Load(entryID); if(item!=null) return item; }
   throw new COMException("The item cannot be found",unchecked((int)0x8004010F));
  }
 }

 internal sealed class Folder {
  public readonly int Kind;
  public Folder(int kind) { Kind=kind; }
  public string Dir { get { var d=Path.Combine(Application.Store,Kind.ToString()); Directory.CreateDirectory(d); return d; } }
  public string StoreID { get { return Application.Store; } }
  public Items Items { get { return new Items(this); } }
  public MailItem Load(string entryID) {
   var file=Path.Combine(Dir,entryID+".json"); if(!Regex.IsMatch(entryID??"","^[0-9a-f]{32}$") || !File.Exists(file)) return null;
   var item=new JavaScriptSerializer().Deserialize<MailItem>(File.ReadAllText(file)); item.EntryID=entryID; item.folder=this; return item;
  }
 }

 internal sealed class Items {
  readonly Folder folder;
  public Items(Folder folder) { this.folder=folder; }
  public MailItem Find(string filter) {
   // Only an exact [Subject] = '…' filter is accepted, and other filters throw, though Outlook
   // accepts far more.
   var m=Regex.Match(filter,@"^\[Subject\] = '(.*)'$"); if(!m.Success) throw new ArgumentException("Unsupported filter",nameof(filter));
   var subject=m.Groups[1].Value.Replace("''","'");
   return Directory.GetFiles(folder.Dir,"*.json").Select(f=>folder.Load(Path.GetFileNameWithoutExtension(f))).FirstOrDefault(i=>i!=null && i.Subject==subject);
  }
 }

 internal sealed class Attachments { public int Count { get; set; } }

 internal sealed class MailItem {
  internal Folder folder;
  public string EntryID { get; set; }
  public string To { get; set; }
  public string CC { get; set; }
  public string BCC { get; set; }
  public string Subject { get; set; }
  public string Body { get; set; }
  public int BodyFormat { get; set; }
  public bool DeleteAfterSubmit { get; set; }
  public bool Sent { get; set; }
  public bool Submitted { get; set; }
  public Attachments Attachments { get; set; } = new Attachments();
  [ScriptIgnore] public object SaveSentMessageFolder { get; set; }
  [ScriptIgnore] public Folder Parent { get { return folder; } }
  public void Save() { if(EntryID==null) EntryID=Guid.NewGuid().ToString("N"); if(folder==null) folder=new Folder(16); Write(); }
  public void Send() {
   Save(); File.Delete(Path.Combine(folder.Dir,EntryID+".json"));
   Sent=true; folder=new Folder(5); Write();
  }
  void Write() { File.WriteAllText(Path.Combine(folder.Dir,EntryID+".json"),new JavaScriptSerializer().Serialize(this)); }
 }
}
