/*
 * Shows a status window whose data is read on a background thread and whose buttons run actions on
 * another background thread, so the window keeps responding. A 250 ms timer starts a new read five
 * seconds after the last one ends, and shows a waiting hint if a read runs past two seconds. Each
 * action raises an epoch counter, so reads started before it are thrown away. Results return to
 * the UI thread through BeginInvoke, and closing is refused while an action runs.
 */
using System;
using System.Threading;
using System.Windows.Forms;

public sealed class ResponsiveLogWindow : Form {
    public readonly Label StatusLabel;
    private readonly Label delivery; private readonly CheckBox mail;
    /// <summary>
    /// read supplies the displayed state; action takes a kind and an optional argument and returns
    /// a text to show, or throws with the message to report.
    /// </summary>
    private readonly Func<LogWindowState> read; private readonly Func<string,string,string> action;
    private readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// reading and working stop threads from overlapping, setting mutes CheckedChanged while code
    /// sets the box, epoch marks stale reads, and next is when the timer may start a read (MinValue
    /// means at once).
    /// </summary>
    private bool reading,working,setting; private int epoch; private DateTime began,next=DateTime.MinValue;
    public ResponsiveLogWindow(Func<LogWindowState> reader,Func<string,string,string> operation){read=reader;action=operation;Text="Briritia / IAS - achtergrondlogboek "+MonitorApp.Version;Width=740;Height=520;StartPosition=FormStartPosition.CenterParent;
        StatusLabel=new Label{Left=20,Top=18,Width=690,Height=145,Text="Logboek geopend. Gegevens worden op de achtergrond geladen..."};Controls.Add(StatusLabel);
        delivery=new Label{Left=20,Top=370,Width=690,Height=88};Controls.Add(delivery);
        // Stays disabled until the first successful read, so no unloaded value can be toggled.
        mail=new CheckBox{Left=20,Top=282,Width=690,Height=36,Text="Automatische Briritia-uitvalmelding via Outlook naar "+CrashPolicy.Recipient};mail.Enabled=false;Controls.Add(mail);
        var enable=Button("Bewaking inschakelen",20,175,180);var disable=Button("Bewaking uitschakelen",215,175,180);var fresh=Button("Nieuwe meetperiode starten",410,175,295);
        var export=Button("Rapport voor Valmera opslaan (ZIP)",20,230,375);var retry=Button("Na Outlook-toestemming opnieuw proberen",20,325,310);var details=Button("Verzendstatus bekijken",345,325,245);
        enable.Click+=(s,e)=>Work("enable",null,"Bewaking wordt gestart...");disable.Click+=(s,e)=>Work("disable",null,"Bewaking wordt gestopt...");
        fresh.Click+=(s,e)=>{if(MessageBox.Show(this,"Nieuw beginpunt starten? Eerdere metingen en mailwachtrijen blijven apart bewaard.","Nieuwe meetperiode",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes)Work("fresh",null,"Nieuw beginpunt maken en bewaking starten...");};
        export.Click+=(s,e)=>{using(var d=new SaveFileDialog()){d.Filter="Diagnoserapport (*.zip)|*.zip";d.FileName="Briritia-IAS-"+Environment.MachineName+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip";d.OverwritePrompt=true;if(d.ShowDialog(this)==DialogResult.OK)Work("export",d.FileName,"Rapport wordt opgeslagen. De bewaking blijft doorlopen...");}};
        retry.Click+=(s,e)=>Work("retry",null,"Verzendstatus wordt bijgewerkt...");details.Click+=(s,e)=>Work("details",null,"Verzendstatus wordt op de achtergrond geladen...");
        mail.CheckedChanged+=(s,e)=>{if(!setting)Work("mail",mail.Checked?"1":"0","Mailinstelling wordt opgeslagen...");};
        // timer is assigned further down in the constructor, before Shown can fire.
        Shown+=(s,e)=>{timer.Start();RefreshAsync();};
        // Example: a read finishing at 10:00:00 sets next to 10:00:05, so the first tick at or
        // after that time starts the next read.
        timer=new System.Windows.Forms.Timer{Interval=250};timer.Tick+=(s,e)=>{if(reading&&!working&&DateTime.UtcNow-began>TimeSpan.FromSeconds(2))StatusLabel.Text="Logboek geopend. De werkplek leest de status nog in...\r\nDit venster blijft reageren; u kunt het sluiten en later opnieuw openen.\r\nDe bewaking loopt onafhankelijk van dit venster.";if(!reading&&!working&&DateTime.UtcNow>=next)RefreshAsync();};
        FormClosing+=(s,e)=>{if(working){e.Cancel=true;MessageBox.Show(this,"Wacht tot de lopende actie is afgerond.","Logboekactie actief");}};FormClosed+=(s,e)=>timer.Dispose();
    }
    /// <summary>
    /// Buttons on the row at y 325 are 32 high, all others 38.
    /// </summary>
    private Button Button(string text,int x,int y,int width){var b=new Button{Text=text,Left=x,Top=y,Width=width,Height=y==325?32:38};Controls.Add(b);return b;}
    /// <summary>
    /// Drops the callback if the form has no handle or is disposed, also when disposal happens
    /// after queueing; an InvalidOperationException from BeginInvoke during shutdown is swallowed.
    /// </summary>
    private void Post(Action callback){try{if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)(()=>{if(!IsDisposed)callback();}));}catch(InvalidOperationException){}}
    private void Buttons(bool enabled){foreach(Control c in Controls)if(c is Button||c is CheckBox)c.Enabled=enabled;}
    public void RefreshAsync(){
        // version records the epoch, so the result can be ignored if an action starts meanwhile.
        if(reading||working||IsDisposed)return;reading=true;began=DateTime.UtcNow;int version=epoch;
        new Thread(()=>{LogWindowState data=null;string error=null;try{data=read();}catch(Exception e){error=e.Message;}
            // next is set on failure too, so a failed read is retried five seconds later.
            Post(()=>{reading=false;next=DateTime.UtcNow.AddSeconds(5);if(version!=epoch||working)return;
                if(error!=null){StatusLabel.Text="Status kon nog niet worden gelezen: "+error+"\r\nEr wordt opnieuw geprobeerd.";return;}
                // setting keeps this assignment from starting a "mail" action.
                StatusLabel.Text=data.Status;delivery.Text=data.Delivery;setting=true;mail.Checked=data.Mail;setting=false;mail.Enabled=true;});
        }){IsBackground=true}.Start();
    }
    private void Work(string kind,string arg,string message){
        // Raising epoch discards any read already in flight.
        if(working)return;working=true;epoch++;Buttons(false);StatusLabel.Text=message;
        var t=new Thread(()=>{string result=null;string error=null;try{result=action(kind,arg);}catch(Exception e){error=e.Message;}
            Post(()=>{working=false;Buttons(true);
                if(error!=null){StatusLabel.Text="Niet voltooid: "+error;MessageBox.Show(this,error,"Logboekactie niet voltooid");}
                else if(kind=="details"){using(var d=new Form{Text="Automatische Briritia-meldingen",Width=800,Height=540,StartPosition=FormStartPosition.CenterParent}){d.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Text=result});d.ShowDialog(this);}}
                else if(!string.IsNullOrEmpty(result))MessageBox.Show(this,result,"Logboek");
                // Forces an immediate reload. If an older read is still marked as running,
                // RefreshAsync returns early, and the timer starts the reload once that read ends.
                next=DateTime.MinValue;RefreshAsync();});
        }){IsBackground=true};t.SetApartmentState(ApartmentState.STA);t.Start();
    }
}
