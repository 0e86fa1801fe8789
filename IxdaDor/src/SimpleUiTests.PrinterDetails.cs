/*
 * Runs an end-to-end check of the printer window on synthetic data, reaching its private fields
 * and methods through reflection. Every assertion goes through Check, which throws on the first
 * failure, so Run returns 0 only if every step passes. Run first tests the static selection,
 * resume, ink and meter rules. It then drives one full window scenario per language, Serbian first
 * and English second, saving PNG screenshots into a fresh output folder. A second window built
 * with the DEMO flag then exercises discovery, reading and selection, using Pump to keep
 * asynchronous work moving on the dispatcher. Order matters throughout: each step relies on the
 * fields and record state left by the step before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Automation = System.Windows.Automation.AutomationProperties;

namespace IxdaDor {
 internal static class SimpleUiTests {
  /// <summary>
  /// Binding flags for every reflective lookup of LiteWindow members except SaveInfoImage, which is
  /// static and needs its own flags further down.
  /// </summary>
  private const BindingFlags F=BindingFlags.Instance|BindingFlags.NonPublic;
  /// <summary>
  /// Number of passed checks, printed in the final summary line.
  /// </summary>
  private static int count;
  /// <summary>
  /// Throws with the label as the message, so the first failing assertion ends the run and Run's
  /// catch returns 1. Passing labels are counted and echoed to the console.
  /// </summary>
  private static void Check(bool ok,string label){if(!ok)throw new Exception(label); count++; Console.WriteLine("PASS "+label);}
  /// <summary>
  /// GetField returns null for a misspelled or renamed field, so GetValue then throws
  /// NullReferenceException and the run fails instead of silently reading nothing.
  /// </summary>
  private static object Get(LiteWindow w,string name){return typeof(LiteWindow).GetField(name,F).GetValue(w);}
  private static void Set(LiteWindow w,string name,object value){typeof(LiteWindow).GetField(name,F).SetValue(w,value);}
  /// <summary>
  /// Field writes made through reflection raise no change handling, so every Set that should affect
  /// the screen is followed by RenderRecord and then UpdateButtons. Buttons are updated after
  /// rendering.
  /// </summary>
  private static void Refresh(LiteWindow w){typeof(LiteWindow).GetMethod("RenderRecord",F).Invoke(w,null); typeof(LiteWindow).GetMethod("UpdateButtons",F).Invoke(w,null);}
  /// <summary>
  /// The root path is handed to I18n.Load, LiteWindow and Commerce. The output path receives every
  /// screenshot and the per-language data folders.
  /// </summary>
  internal static int Run(string root,string output){
   try{
    // An existing folder is refused so that earlier sessions, history or license files cannot leak
    // into this run. The history counts and the license-file check later on depend on empty data
    // folders.
    if(Directory.Exists(output))throw new Exception("Use a new isolated output folder");
    // Text is loaded before any window is built, because every label check below compares against
    // a translated string.
    Directory.CreateDirectory(output); I18n.Load(root);
    // Devices a and b are both allowed and differ in model, Index and UsbPath. Device c is not
    // allowed and has no index.
    var a=new DeviceInfo{Allowed=true,Model="L3256",RawModel="L3256 Series",Index=1,UsbPath="TEST-A"};
    var b=new DeviceInfo{Allowed=true,Model="L1110",RawModel="L1110 Series",Index=2,UsbPath="TEST-B"};
    var c=new DeviceInfo{Allowed=false,Model="Unknown",UsbPath="TEST-C"};
    // SimpleChoose takes the discovered list and the previously chosen device. An unsupported
    // device alone yields null.
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{c},null)==null,"unsupported interface never selected");
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{a,c},null)==a,"one allowed device selected");
    // With two allowed devices and no previous choice nothing is picked, so the user has to
    // choose.
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{a,b},null)==null,"multiple printers require explicit choice");
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{a,b},b)==b,"explicit choice survives rediscovery");
    var twoAfterSelection=new List<DeviceInfo>{a,b};
    // The previous choice matches a by model but has a different UsbPath, so with two candidates
    // it must not be mapped onto a.
    Check(LiteWindow.SimpleChoose(twoAfterSelection,new DeviceInfo{Model="L3256",UsbPath="REMOVED"})==null,"removed device not silently remapped among multiple targets");
    // Even when only one printer remains, a previous choice that is no longer present leads to
    // null rather than to that printer.
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{b},a)==null,"disconnected chosen device is not silently replaced by the sole remaining printer");
    var captionConverter=new SimpleUsbCaption();
    // Both devices share RawModel but have Index 1 and 2. The captions must differ so that
    // identical models stay distinguishable in the chooser.
    Check(!object.Equals(captionConverter.Convert(a,null,null,null),captionConverter.Convert(new DeviceInfo{RawModel=a.RawModel,Index=2},null,null,null)),"identical model names distinguish USB interfaces");
    // SimpleResumePending(fresh, history) decides whether a fresh reading should give way to a
    // saved restart-pending record.
    var oldPending=new SessionRecord{Model="L1110",Serial="OLD-1110",State="AWAITING_RESTART"};
    var freshCompleted=new SessionRecord{Model="L3256",Serial="NEW-3256",State="READ_OK"};
    // A different model and serial means the fresh READ_OK record wins.
    Check(LiteWindow.SimpleResumePending(freshCompleted,new[]{oldPending})==freshCompleted,"old L1110 cannot replace freshly read L3256");
    var sameVerification=new SessionRecord{Model="L1110",Serial="OLD-1110",State="READ_OK"};
    // Same model, same serial and a successful fresh read mean the historical AWAITING_RESTART
    // record is resumed.
    Check(LiteWindow.SimpleResumePending(sameVerification,new[]{oldPending})==oldPending,"same physical printer resumes pending verification instead of a new reset");
    sameVerification.Serial="ANOTHER-1110";
    // Only the serial differs, so the fresh record is kept. This shows that matching requires the
    // serial as well as the model.
    Check(LiteWindow.SimpleResumePending(sameVerification,new[]{oldPending})==sameVerification,"same model with different serial stays separate");
    sameVerification.Serial="OLD-1110"; sameVerification.State="BLOCKED";
    // A BLOCKED fresh record with a matching serial is still returned as is, so a failed read
    // never resumes old work.
    Check(LiteWindow.SimpleResumePending(sameVerification,new[]{oldPending})==sameVerification,"failed fresh read cannot be hidden by a historical success");
    var h=Fixtures.Status(false);
    // Builds one ink status line: four spaces, the name padded to 14 characters, a space, the
    // value and CRLF. For example, Cyan becomes "    Cyan" followed by ten pad spaces, one
    // separator and the bar text.
    Func<string,string,string> ox=(name,value)=>"    "+name.PadRight(14)+" "+value+"\r\n";
    // Parses the fixture status header plus three ink lines against the L5290 catalog entry. Black
    // is UNKNOWN, Cyan is 50% and Yellow is 0% EMPTY.
    var k=Parser.Snapshot(h+ox("Black","UNKNOWN")+ox("Cyan","[#####-----]  50%  OK")+ox("Yellow","[----------]   0%  EMPTY"),Fixtures.Device(),Fixtures.Catalog().Models["L5290"]);
    // An UNKNOWN ink must leave Percent null, not 0.
    Check(!k.Consumables.Single(x=>x.Name=="Black").Percent.HasValue,"unknown ink is not zero");
    Check(k.Consumables.Single(x=>x.Name=="Cyan").Percent==50&&k.Consumables.Single(x=>x.Name=="Cyan").Percent.HasValue,"reported ink percentage parsed");
    // HasValue is checked together with the value, so a null Percent cannot pass as zero.
    Check(k.Consumables.Single(x=>x.Name=="Yellow").Percent==0&&k.Consumables.Single(x=>x.Name=="Yellow").Percent.HasValue,"explicit empty ink remains zero");
    // Cyan reports 101%, outside 0 to 100, and Black appears twice with 50% and 55%. Both must
    // come out with no percentage.
    var m=Parser.Snapshot(h+ox("Cyan","[##########] 101%  OK")+ox("Black","[#####-----] 50%  OK")+ox("Black","[#####-----] 55%  OK"),Fixtures.Device(),Fixtures.Catalog().Models["L5290"]);
    Check(!m.Consumables.Single(x=>x.Name=="Cyan").Percent.HasValue,"out of range ink remains unknown");
    Check(!m.Consumables.Single(x=>x.Name=="Black").Percent.HasValue,"conflicting duplicate ink remains unknown");
    // The explicit shutdown mode keeps the application alive while the test windows are closed
    // between passes. Shutdown near the end is the only exit.
    var app=new System.Windows.Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
    // SimpleMeterValue turns a usage row into the value drawn by the meter graphic. A null row,
    // UNKNOWN text or a NaN percent all give null.
    Check(!LiteWindow.SimpleMeterValue(null).HasValue,"missing meter remains unknown");
    Check(!LiteWindow.SimpleMeterValue(new UsageRow{Usage="UNKNOWN",Percent=0}).HasValue,"unknown meter is never displayed as zero");
    Check(!LiteWindow.SimpleMeterValue(new UsageRow{Usage="50%",Percent=double.NaN}).HasValue,"non-finite meter is rejected");
    // The row reads 101% but Percent is already 100, and the graphic value must come out as 100.
    Check(LiteWindow.SimpleMeterValue(new UsageRow{Usage="101%",Percent=100})==100,"over-limit graphic is bounded without changing displayed percentage");
    // The first pass runs in Serbian (en false) and the second in English. Both passes share the
    // static devices a and b.
    foreach(var en in new[]{false,true}){
     var data=Path.Combine(output,en?"en-data":"sr-data");
     // language.txt is written before the window is constructed, because the window is given this
     // data folder and every expected label depends on the language.
     Directory.CreateDirectory(data); File.WriteAllText(Path.Combine(data,"language.txt"),en?"en":"sr");
     // The off-screen position lets the window be shown and rendered for screenshots without
     // appearing on the desktop. It is built with false, unlike the DEMO window at the end, which
     // passes true.
     var w=new LiteWindow(root,false,data){ShowInTaskbar=false,WindowStartupLocation=WindowStartupLocation.Manual,Left=-10000,Top=-10000};
     var details=(Button)Get(w,"simpleDetails");
     // With no record loaded, details stay disabled while updates are available.
     Check(!details.IsEnabled,"details require complete printer identity");
     var updates=(Button)Get(w,"simpleUpdates");
     Check(updates.IsEnabled,"updates available without a printer or license");
     w.Show(); w.UpdateLayout();
     // The dialog is built but not shown. Showing it and updating its layout creates the visual
     // tree that Descendants and Capture walk.
     var update=(Window)typeof(LiteWindow).GetMethod("BuildUpdatesDialog",F).Invoke(w,null);
     update.Show(); update.UpdateLayout();
     // Single throws unless exactly one CheckBox exists, so this also asserts the dialog's
     // structure.
     var updateOffByDefault=Descendants(update).OfType<CheckBox>().Single().IsChecked;
     Check(updateOffByDefault==false,"daily update checks default off");
     Check(!Descendants(update).OfType<Button>().Single(x=>Automation.GetAutomationId(x)=="RmUpdateDownload").IsEnabled,"download unavailable without validated newer manifest");
     Capture(update,Path.Combine(output,en?"UPDATES-EN.png":"UPDATES-SR.png"));
     update.Close();
     // These button and combo references are reused for the rest of the pass, across every Refresh
     // below.
     var read=(Button)Get(w,"simpleRead"); var request=(Button)Get(w,"simpleRequest"); var cont=(Button)Get(w,"simpleContinue"); var combo=(ComboBox)Get(w,"devices");
     Check(combo.Visibility==Visibility.Visible,"chooser visible before discovery");
     // SimpleSetDevices(list, selected) fills the chooser. With one device passed as the
     // selection, the chooser stays visible and shows it.
     typeof(LiteWindow).GetMethod("SimpleSetDevices",F).Invoke(w,new object[]{new List<DeviceInfo>{a},a});
     Check(combo.Visibility==Visibility.Visible&&combo.SelectedItem==a,"one printer remains visible in chooser");
     // Two devices with a null selection must leave SelectedItem empty, not the first item.
     typeof(LiteWindow).GetMethod("SimpleSetDevices",F).Invoke(w,new object[]{new List<DeviceInfo>{a,b},null});
     Check(combo.Items.Count==2&&combo.SelectedItem==null,"multiple devices exposed without silent first choice");
     // With no record, only the read action is enabled.
     Check(read.IsEnabled&&!request.IsEnabled&&!cont.IsEnabled,"initial state enables read only");
     // Synthetic record in the READ_OK state. Counter "0018" is read as 15 with an expected value
     // of 0, and both hashes are 64 repeated characters.
     var ok=new SessionRecord{Id="SYNTHETIC",Model="L3256",Serial="DEMO-3256",State="READ_OK",EngineHash=new string('a',64),DatabaseHash=new string('b',64),Device=a,
      Before=new Snapshot{Serial="DEMO-3256",State="IDLE",AtUtc=DateTime.UtcNow.ToString("o"),Values=new Dictionary<string,int>{{"0018",15}}},
      Expected=new Dictionary<string,int>{{"0018",0}}};
     // The changing flag is raised only around the selection assignment and lowered before the
     // record is set. The selection cleared on the next line is therefore made with the flag
     // lowered.
     Set(w,"changing",true); combo.SelectedItem=a; Set(w,"changing",false); Set(w,"record",ok);
     // A new selection must discard derived state without authorizing any write.
     Set(w,"grant",new PaidGrant()); combo.SelectedIndex=-1; Check(Get(w,"record")==null&&Get(w,"grant")==null&&!cont.IsEnabled,"clearing selection clears previous reading and activation context");
     // Restores the selected device and READ_OK record before the enable-state checks.
     Set(w,"changing",true); combo.SelectedItem=a; Set(w,"changing",false); Set(w,"record",ok); Refresh(w);
     Check(request.IsEnabled&&cont.IsEnabled,"read enables request and code import");
     // Maintenance and the info page need only a valid read. The grant is confirmed null to show
     // no activation was involved.
     Check(((Button)Get(w,"simpleInfoPrint")).IsEnabled&&((Button)Get(w,"simpleClean")).IsEnabled&&((Button)Get(w,"simpleFlush")).IsEnabled&&Get(w,"grant")==null,"test and maintenance available before reset without activation");
     Check(details.IsEnabled,"details available for known printer without activation");
     // The details file is named by PrinterDetails.Key(model, serial) under printer-info/latest in
     // this pass's data folder. The dashboard reads its firmware back after Refresh.
     var pd=Path.Combine(data,"printer-info","latest"); Directory.CreateDirectory(pd);
     string recordPath=Path.Combine(pd,PrinterDetails.Key(ok.Model,ok.Serial)+".json");
     // The file is written atomically with the same model and serial as the record, so the
     // firmware line should match and appear.
     Files.Atomic(recordPath,Json.Write(new PrinterDetailsData{Model=ok.Model,Serial=ok.Serial,Firmware="TEST-FW",AtUtc=DateTime.UtcNow.ToString("o"),State="IDLE",RawCounters="[]",HistoricalErrors="[]"}));
     Refresh(w);
     Check(Descendants((StackPanel)Get(w,"simpleMonitor")).OfType<TextBlock>().Any(x=>x.Text=="TEST-FW"),"matching firmware displayed on dashboard");
     // BuildPrinterDetails takes the record and returns an unshown window, which is shown so its
     // single TextBox can be read.
     var dw=(Window)typeof(LiteWindow).GetMethod("BuildPrinterDetails",F).Invoke(w,new object[]{ok});
     dw.Show(); dw.UpdateLayout();
     Check(Descendants(dw).OfType<TextBox>().Single().Text.Contains(en?"UNCONFIRMED":"NIJE POTVRĐENO"),"diagnostics distinguish unconfirmed counts");
     Capture(dw,Path.Combine(output,en?"DETAILS-EN.png":"DETAILS-SR.png")); dw.Close();
     // Show the root window before building test, cleaning and flushing children.
     w.Show(); w.UpdateLayout();
     // First pass builds the cleaning dialog (false), second the flushing dialog (true).
     foreach(bool flush in new[]{false,true}){
      var mw=(Window)typeof(LiteWindow).GetMethod("BuildSimpleMaintenance",F).Invoke(w,new object[]{ok,flush});
      mw.ShowInTaskbar=false; mw.WindowStartupLocation=WindowStartupLocation.Manual; mw.Left=-10000; mw.Top=-10000;
      mw.Show(); mw.UpdateLayout();
      // The driver handoff button is found by automation ID. Single fails if it is missing or
      // duplicated.
      var open=Descendants(mw).OfType<Button>().Single(x=>Automation.GetAutomationId(x)=="RmMaintenanceOpenDriver");
      Check(open.Content.ToString()==(en?"Open Epson maintenance":"Otvori Epson održavanje"),"maintenance labels driver handoff without promising direct execution");
      // Cleaning enables the button at once, while flushing starts with it disabled.
      Check(open.IsEnabled!=flush,"flushing requires acknowledgement before driver handoff");
      // Ticking the flush dialog's only CheckBox must enable the handoff.
      if(flush){Descendants(mw).OfType<CheckBox>().Single().IsChecked=true;Check(open.IsEnabled,"flushing acknowledgement enables driver handoff only");}
      Capture(mw,Path.Combine(output,(flush?"FLUSH-":"CLEAN-")+(en?"EN":"SR")+".png")); mw.Close();
     }
     // An error state string on the reading must disable both maintenance buttons and the request
     // button.
     ok.Before.State="ERROR: UNKNOWN ERROR (0x58)"; Refresh(w);
     Check(!((Button)Get(w,"simpleClean")).IsEnabled&&!((Button)Get(w,"simpleFlush")).IsEnabled,"printer error blocks maintenance");
     Check(!request.IsEnabled,"fault does not solicit payment");
     // A reset already completed before payment is a valid trial opportunity.
     ok.Before.State="IDLE"; ok.Before.Values["0018"]=0; Refresh(w);
     Check(request.IsEnabled,"already-reset reading permits a new requested trial");
     // With no grant, ResetBlockReason reports "ACTIVATION", so a reset still requires a new
     // activation.
     Check((string)typeof(LiteWindow).GetMethod("ResetBlockReason",F).Invoke(w,null)=="ACTIVATION","repeat trial still requires a new activation");
     // A zero-counter reading still prepares a complete, copyable request.
     var commerce=((Service)Get(w,"service")).Commerce;
     // Prepare(commerce, record, "SINGLE", share folder) builds the request for the zero-counter
     // record.
     var zeroRequest=RequestExchange.Prepare(commerce,ok,"SINGLE",Path.Combine(data,"request-share"));
     // Parsing the rendered message must give back a value equal to the prepared request in both
     // languages.
     Check(RequestExchange.Parse(RequestExchange.Message(zeroRequest,en))==zeroRequest,"zero-counter trial prepares a complete copyable request");
     // A second Prepare for the same record must equal the first, so copying twice never issues a
     // new request ID.
     Check(RequestExchange.Prepare(commerce,ok,"SINGLE",Path.Combine(data,"request-share"))==zeroRequest,"repeated copy preserves request ID within one reading");
     // The body is everything after "&body=", six characters long, unescaped back to plain text.
     string mailTo=LiteWindow.SimpleMailUri(zeroRequest,"test+trial@example.com",en), mailBody=Uri.UnescapeDataString(mailTo.Substring(mailTo.IndexOf("&body=")+6));
     // The mailto must start with the fixed support recipient and subject prefix, and its body
     // must parse back to the same request.
     Check(mailTo.StartsWith("mailto:support@vendor.example?subject=")&&RequestExchange.Parse(mailBody)==zeroRequest,"completed email preserves exact request and recipient");
     // A CR LF in the reply address has to make SimpleMailUri throw. Any exception type counts as
     // rejection.
     bool rejectedAddress=false; try{LiteWindow.SimpleMailUri(zeroRequest,"bad\r\nBcc:other@example.com",en);}catch{rejectedAddress=true;} Check(rejectedAddress,"email header injection rejected");
     // The root window is shown again before each child window is built, as the earlier child
     // windows were.
     w.Show(); w.UpdateLayout();
     // BuildSimpleRequestForm takes the prepared request. The form is placed off screen like the
     // main window.
     var form=(Window)typeof(LiteWindow).GetMethod("BuildSimpleRequestForm",F).Invoke(w,new object[]{zeroRequest});
     form.ShowInTaskbar=false; form.WindowStartupLocation=WindowStartupLocation.Manual; form.Left=-10000; form.Top=-10000;
     form.Show(); form.UpdateLayout();
     var preview=Descendants(form).OfType<TextBox>().Single(x=>Automation.GetAutomationId(x)=="RmRequestPreview");
     var copy=Descendants(form).OfType<Button>().Single(x=>Automation.GetAutomationId(x)=="RmCopyRequest");
     var mail=Descendants(form).OfType<Expander>().Single(x=>Automation.GetAutomationId(x)=="RmRequestMailOptions");
     // The mail expander starts collapsed, yet the preview and copy button are already usable.
     Check(preview.IsVisible&&preview.IsReadOnly&&copy.IsVisible&&copy.IsEnabled&&!mail.IsExpanded,"preview and copying are immediately available without email");
     // The copy button carries its text in Tag. That text must equal the visible preview exactly
     // and parse back to the request.
     Check(preview.Text==(string)copy.Tag&&RequestExchange.Parse((string)copy.Tag)==zeroRequest,"copy includes the exact visible request accepted by administrator parser");
     Check(preview.Text.Contains("DEMO-3256")&&preview.Text.Contains("IDLE")&&preview.Text.Contains(en?"Read at:":"Očitano:"),"preview includes serial, reported status and reading time");
     // The preview must never contain wording that claims the request was sent.
     Check(!preview.Text.Contains(en?"sent successfully":"uspešno poslat"),"preview never claims delivery");
     Capture(form,Path.Combine(output,en?"COPY-REQUEST-EN.png":"COPY-REQUEST-SR.png"));
     // The expander is opened and laid out before its send button and email box are searched.
     mail.IsExpanded=true; form.UpdateLayout();
     var send=Descendants(form).OfType<Button>().Single(x=>Automation.GetAutomationId(x)=="RmSendRequest");
     var email=Descendants(form).OfType<TextBox>().Single(x=>Automation.GetAutomationId(x)=="RmRequestEmail");
     // With the email box empty, send stays disabled.
     Check(!send.IsEnabled,"request form requires valid reply email");
     // Setting Text drives the form's validation of the box, which must then enable send.
     email.Text="customer@example.com";
     Check(send.IsEnabled&&send.Content.ToString()==(en?"Open completed email":"Otvori popunjen mejl"),"offline form labels email composition rather than claiming automatic delivery");
     Capture(form,Path.Combine(output,en?"REQUEST-FORM-EN.png":"REQUEST-FORM-SR.png"));
     form.Close();
     // BuildSimpleConsent takes the record. It is placed off screen and shown so its controls can
     // be found.
     var consent=(Window)typeof(LiteWindow).GetMethod("BuildSimpleConsent",F).Invoke(w,new object[]{ok});
     consent.ShowInTaskbar=false;
     consent.WindowStartupLocation=WindowStartupLocation.Manual;
     consent.Left=-10000; consent.Top=-10000; consent.Show(); consent.UpdateLayout();
     var confirm=Descendants(consent).OfType<Button>().Single(x=>Automation.GetAutomationId(x)=="RmConfiquaveTix");
     var consentCheck=Descendants(consent).OfType<CheckBox>().Single();
     // Confirm starts disabled, and the window contains no TextBox at all, so no serial can be
     // typed in.
     Check(!confirm.IsEnabled&&!Descendants(consent).OfType<TextBox>().Any(),"consent requires physical servicing without manual serial entry");
     consentCheck.IsChecked=true;
     // Ticking the only CheckBox enables confirm but leaves the serial unchanged and
     // WriteAuthorized false.
     Check(confirm.IsEnabled&&ok.Serial=="DEMO-3256"&&!ok.WriteAuthorized,"automatic serial identity retained without authorizing a write");
     Capture(consent,Path.Combine(output,en?"CONSENT-EN.png":"CONSENT-SR.png")); consent.Close();
     // Screenshot of the main window in its zero-counter, request-ready state.
     w.Show(); w.UpdateLayout(); Capture(w,Path.Combine(output,en?"ZERO-REQUEST-EN.png":"ZERO-REQUEST-SR.png"));
     // With a grant present, ResetBlockReason returns null, meaning nothing blocks the consent
     // step.
     Set(w,"grant",new PaidGrant()); Refresh(w);
     Check((string)typeof(LiteWindow).GetMethod("ResetBlockReason",F).Invoke(w,null)==null,"new activation reaches physical consent for repeat trial");
     Check(!ok.WriteAuthorized,"allowing repeated trial does not authorize a write");
     // A reading that is too old blocks a new request.
     Set(w,"grant",null); ok.Before.Values["0018"]=15; ok.Before.AtUtc=DateTime.UtcNow.AddMinutes(-11).ToString("o"); Refresh(w);
     Check(!request.IsEnabled,"stale reading blocks request");
     // A fresh reading time with a grant present keeps request disabled and retitles the third
     // step to confirm the reset.
     ok.Before.AtUtc=DateTime.UtcNow.ToString("o"); Set(w,"grant",new PaidGrant()); Refresh(w);
     Check(!request.IsEnabled&&((TextBlock)Get(w,"simpleThirdTitle")).Text==(en?"Confirm reset":"Potvrdi reset"),"activation advances third step without performing reset");
     Check(!ok.WriteAuthorized,"UI transition does not authorize a write");
     // A reset awaiting restart must still be verified before other work continues.
     ok.State="AWAITING_RESTART"; Check(Labels.CanVerify(ok.State),"fixture uses restart-pending state");
     // SimpleMaintenanceAllowed is a static rule on the record alone.
     Check(!LiteWindow.SimpleMaintenanceAllowed(ok),"pending reset blocks maintenance until verification");
     Refresh(w);
     // Read stays available and continue is enabled for verification, while a new request for the
     // same job is refused.
     Check(read.IsEnabled&&!request.IsEnabled&&cont.IsEnabled,"pending job allows another read but blocks a new request for that job");
     Check(!details.IsEnabled,"pending reset blocks extra queries");
     Check(!updates.IsEnabled,"pending reset verification blocks updates");
     Check(((TextBlock)Get(w,"simpleThirdTitle")).Text==(en?"Verify after power-on":"Proveri posle paljenja"),"third step switches to verification");
     var restart=(Border)Get(w,"simpleRestart");
     // The restart banner must be visible and docked at the top of its DockPanel.
     Check(restart.Visibility==Visibility.Visible&&DockPanel.GetDock(restart)==Dock.Top,"restart warning pinned above scrolling content");
     w.Show(); w.UpdateLayout(); Capture(w,Path.Combine(output,en?"RESTART-EN.png":"RESTART-SR.png"));
     // A later read of the same physical printer is kept as current device data, not as a second reset.
     // The banner remains historical and the action area stays ready for deliberate verification.
     var freshRead=new SessionRecord{Id="FRESH-READ",Model=ok.Model,Serial=ok.Serial,State="READ_OK",
      Before=new Snapshot{Serial=ok.Serial,State="IDLE",Usages=new List<UsageRow>{new UsageRow{Name="Main",Usage="7%",Percent=7,Detail="91 / 1300"}}}};
     // A fixed update time gives the banner hint a known time to print in local format.
     ok.UpdatedUtc="2026-11-12T13:40:51Z";
     // Both records are serialized before the accept step so that any mutation shows up as
     // different JSON below.
     string restartJson=Json.Write(ok),readJson=Json.Write(freshRead);
     // SimpleAcceptReading(fresh, history) is given ok as the history. RecordOutcome then fills
     // the result text, followed by a Refresh.
     typeof(LiteWindow).GetMethod("SimpleAcceptReading",F).Invoke(w,new object[]{freshRead,new[]{ok}});
     typeof(LiteWindow).GetMethod("RecordOutcome",F).Invoke(w,null);
     Refresh(w);
     Check(((TextBlock)Get(w,"simpleRestartTitle")).Text==(en?"EARLIER OPERATION NEEDS VERIFICATION":"RANIJI POSTUPAK ČEKA PROVERU"),"resumed job is explicitly historical, not a new reset");
     // The hint must carry the earlier operation's time and state that no new reset was started.
     Check(((TextBlock)Get(w,"simpleRestartHint")).Text.Contains("12.11.2026.")&&((TextBlock)Get(w,"simpleRestartHint")).Text.Contains(en?"NO new reset":"NIJE pokrenut"),"banner includes earlier time and denies a new write");
     Check(((TextBlock)Get(w,"result")).Text.Contains(en?"did not perform a reset":"nije izvršilo reset"),"read outcome never claims a fresh reset");
     // Device details must show the fresh 7% reading, not values from the pending record.
     Check(((TextBlock)Get(w,"simpleDeviceDetails")).Text.Contains(en?"7%":"7%"),"device details show fresh reading rather than old post-write values");
     // Request stays disabled and its tooltip points to step 3, while continue remains enabled for
     // verification.
     Check(!request.IsEnabled&&cont.IsEnabled&&request.ToolTip.ToString().Contains(en?"step 3":"koraku 3"),"pending request explains verification prerequisite");
     Check(Json.Write(ok)==restartJson&&Json.Write(freshRead)==readJson,"resuming does not mutate either record or authorize writes");
     Capture(w,Path.Combine(output,en?"RESUMED-EN.png":"RESUMED-SR.png"));
     // Completion refresh must preserve the record while verification is still pending; once re-read, the
     // working screen should restart at device selection and discard the reading and activation code.
     typeof(LiteWindow).GetMethod("SimpleCompleteVerified",F).Invoke(w,null);
     Check(Get(w,"record")==ok,"pending verification is never discarded by completion");
     // VERIFY_FAILED must also be kept, never cleared like a success.
     ok.State="VERIFY_FAILED"; typeof(LiteWindow).GetMethod("SimpleCompleteVerified",F).Invoke(w,null);
     Check(Get(w,"record")==ok,"failed verification is never cleared as success");
     // VERIFIED with a final After snapshot of Main at 0% is the only state expected to clear the
     // working screen.
     ok.State="VERIFIED"; ok.After=new Snapshot{State="IDLE",Serial=ok.Serial,Usages=new List<UsageRow>{new UsageRow{Name="Main",Usage="0%",Percent=0,Detail="0 / 3416"}}};
     // Once verified, continue is off, so the reset cannot be repeated, while reading stays
     // available.
     Refresh(w); Check(!cont.IsEnabled&&read.IsEnabled,"verified record cannot repeat reset");
     // The record is saved through the Service into its own sessions folder. The resulting
     // session.json is kept for byte comparison later in the pass.
     var svc=(Service)Get(w,"service"); ok.Folder=Path.Combine(data,"sessions",ok.Id); Directory.CreateDirectory(ok.Folder); svc.Save(ok);
     string completedJson=File.ReadAllText(Path.Combine(ok.Folder,"session.json"));
     // The spent claim is named by 32 repeated characters under commerce/claims in this data
     // folder and holds fixed text.
     string spentClaim=new string('a',32), claimPath=Path.Combine(data,"commerce","claims",spentClaim+".json");
     File.WriteAllText(claimPath,"SYNTHETIC-SPENT-CLAIM");
     // Completion with VERIFIED must now clear record, grant and the chooser.
     typeof(LiteWindow).GetMethod("SimpleCompleteVerified",F).Invoke(w,null);
     Refresh(w);
     Check(Get(w,"record")==null&&Get(w,"grant")==null&&combo.SelectedItem==null&&combo.Items.Count==0,"verified completion clears device reading and code from working screen");
     Check(restart.Visibility==Visibility.Collapsed,"restart banner clears only after verified completion");
     Check(read.IsEnabled&&!request.IsEnabled&&!cont.IsEnabled&&((TextBlock)Get(w,"simpleThirdTitle")).Text==(en?"Enter code":"Unesi kod"),"completed workflow returns to first step");
     // The completed record moves to simpleCompleted, and export stays enabled from the start
     // screen.
     Check(Get(w,"simpleCompleted")==ok&&((Button)Get(w,"export")).IsEnabled,"completed report remains exportable from initial screen");
     Check(((TextBlock)Get(w,"identity")).Text==ok.Model&&((TextBlock)Get(w,"state")).Text.Contains(en?"READY":"SPREMAN"),"final status remains visible after consuming activation");
     Check(((Button)Get(w,"simpleInfoPrint")).IsEnabled,"verified completion offers test and info page");
     // Before gets two Main rows, 0% and 12%, and After gets a second 0% row. Index 1 then pairs a
     // 12% before value with a 0% after value.
     ok.Before.Usages=new List<UsageRow>{new UsageRow{Name="Main",Usage="0%",Percent=0,Detail="0 / 3416"},new UsageRow{Name="Main",Usage="12%",Percent=12,Detail="160 / 1300"}};
     ok.After.AtUtc=DateTime.UtcNow.ToString("o");
     ok.After.Usages.Add(new UsageRow{Name="Main",Usage="0%",Percent=0,Detail="0 / 1300"});
     // InfoPage.Create builds the report from the record in the current language.
     var info=InfoPage.Create(ok,en);
     // The report is marked verified, and one of its facts states that the page total is
     // unavailable.
     Check(info.Verified&&InfoPage.Facts(info).Any(x=>x.Contains(en?"unavailable":"nije dostupno")),"report retains verification and does not invent page total");
     Check(info.BeforeReset.Usages[1].Usage=="12%"&&info.AfterReset.Usages[1].Usage=="0%","reset report retains original 12% and verified zero separately");
     // Changing the source row to 99% after Create leaves the report at 12%, showing the report
     // holds its own copy.
     ok.Before.Usages[1].Usage="99%"; Check(info.BeforeReset.Usages[1].Usage=="12%","original reset snapshot is detached");
     ok.Before.Usages[1].Usage="12%";
     // A JSON round trip produces an independent copy whose Before can be removed without touching
     // ok.
     var unavailableBefore=Json.Read<SessionRecord>(Json.Write(ok)); unavailableBefore.Before=null;
     Check(InfoPage.Create(unavailableBefore,en).BeforeReset==null,"missing original reading remains unavailable, never zero");
     // A before reading whose serial differs from the record must be left out, not shown.
     unavailableBefore.Before=new Snapshot{Serial="OTHER",State="IDLE"};
     Check(InfoPage.Create(unavailableBefore,en).BeforeReset==null,"original reading from another serial is never included");
     // Counters[0] was built from After row 0, and must still show 0% after the source changes to
     // 99%.
     ok.After.Usages[0].Usage="99%"; Check(info.Counters[0].Contains("0%")&&!info.Counters[0].Contains("99%"),"report is detached from subsequent state changes");
     ok.After.Usages[0].Usage="0%";
     // Render the detached report to a bitmap.
     using(var bmp=new System.Drawing.Bitmap(827,1169)){bmp.SetResolution(100,100);using(var g=System.Drawing.Graphics.FromImage(bmp)){g.Clear(System.Drawing.Color.White);InfoPage.Draw(g,info,1,3);}bmp.Save(Path.Combine(output,en?"INFO-PAGE-EN.png":"INFO-PAGE-SR.png"),System.Drawing.Imaging.ImageFormat.Png);}
     // BuildInfoPreview(record, info) returns the preview window, which is shown off screen.
     var infoPreview=(Window)typeof(LiteWindow).GetMethod("BuildInfoPreview",F).Invoke(w,new object[]{ok,info});
     infoPreview.ShowInTaskbar=false;infoPreview.WindowStartupLocation=WindowStartupLocation.Manual;infoPreview.Left=-10000;infoPreview.Top=-10000;infoPreview.Show();infoPreview.UpdateLayout();
     var copies=Descendants(infoPreview).OfType<ComboBox>().Single(x=>Automation.GetAutomationId(x)=="RmInfoCopies");
     // The copies combo holds ten int items and selects 1. The cast to int fails if its items are
     // of another type.
     Check(copies.Items.Count==10&&(int)copies.SelectedItem==1,"info preview defaults to one sheet and bounds copies to ten");
     Capture(infoPreview,Path.Combine(output,en?"INFO-PREVIEW-EN.png":"INFO-PREVIEW-SR.png"));infoPreview.Close();
     // A started print without confirmed output remains incomplete and never supplies a positive comparison.
     var pendingBefore=new Snapshot{Serial=ok.Serial,State="IDLE",AtUtc="2026-11-17T12:00:00Z",Usages=new List<UsageRow>{new UsageRow{Name="Main",Usage="15%",Percent=15,Detail="200 / 1300"},new UsageRow{Name="Main",Usage="82%",Percent=82,Detail="2802 / 3416"}}};
     // SetBefore stores the test's starting snapshot. Requested and confirmed sheets are both 3.
     InfoPage.SetBefore(info,pendingBefore); info.RequestedSheets=3; info.ConfirmedSheets=3;
     // The reset comparison in BeforeReset and AfterReset stays at 12% and 0%.
     Check(info.BeforeReset.Usages[1].Usage=="12%"&&info.AfterReset.Usages[1].Usage=="0%","fresh print reading cannot overwrite reset comparison");
     // Before any after-reading, AfterTest is null and the outcome is AWAITING_OUTPUT.
     Check(info.AfterTest==null&&info.TestOutcome=="AWAITING_OUTPUT","pre-test page never invents after-test values");
     // Perturb the source snapshot after creating the copy; the comparison must remain unchanged.
     var pendingAfter=Json.Read<Snapshot>(Json.Write(pendingBefore)); pendingAfter.AtUtc="2026-11-17T12:01:30Z";
     // Row 0 advances from 15% (200 / 1300) to 16% (208 / 1300).
     pendingAfter.Usages[0].Usage="16%";pendingAfter.Usages[0].Percent=16;pendingAfter.Usages[0].Detail="208 / 1300";
     // SetAfter with the same serial and a later time completes the test comparison.
     InfoPage.SetAfter(info,pendingAfter);
     Check(info.TestOutcome=="COMPLETED"&&info.BeforeTest.Usages[0].Usage=="15%"&&info.AfterTest.Usages[0].Usage=="16%","comparison retains distinct before and after snapshots");
     Check(info.BeforeReset.Usages[1].Usage=="12%"&&info.AfterReset.Usages[1].Usage=="0%","post-print reading cannot overwrite reset comparison");
     // Changing the source after SetAfter leaves the stored 16% unchanged, so SetAfter kept its
     // own copy.
     pendingAfter.Usages[0].Usage="99%"; Check(info.AfterTest.Usages[0].Usage=="16%","comparison cannot be changed through source mutation");
     // Only InvalidOperationException counts as rejection. Any other exception propagates to Run's
     // catch and fails the run.
     bool wrongSerialRejected=false; pendingAfter.Serial="OTHER"; try{InfoPage.SetAfter(info,pendingAfter);}catch(InvalidOperationException){wrongSerialRejected=true;} Check(wrongSerialRejected,"comparison rejects another serial");
     // The serial is restored and the time set a day before the test's start, so only the
     // timestamp rule can reject it.
     pendingAfter.Serial=ok.Serial; bool staleAfterRejected=false; pendingAfter.AtUtc="2026-11-16T12:00:00Z"; try{InfoPage.SetAfter(info,pendingAfter);}catch(InvalidOperationException){staleAfterRejected=true;} Check(staleAfterRejected,"comparison rejects older post-test timestamp");
     // SaveInfoImage is a static non-public method, so it is looked up with Static flags and
     // invoked with a null target.
     typeof(LiteWindow).GetMethod("SaveInfoImage",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[]{info,Path.Combine(output,en?"COMPARISON-EN.png":"COMPARISON-SR.png")});
     // BuildInfoWindow(record, info, true) must offer reprinting the saved comparison.
     var infoWindow=(Window)typeof(LiteWindow).GetMethod("BuildInfoWindow",F).Invoke(w,new object[]{ok,info,true});
     infoWindow.ShowInTaskbar=false; infoWindow.WindowStartupLocation=WindowStartupLocation.Manual; infoWindow.Left=-10000; infoWindow.Top=-10000;
     infoWindow.Show(); infoWindow.UpdateLayout();
     Check(Descendants(infoWindow).OfType<Button>().Any(x=>Convert.ToString(x.Content)==(en?"Print saved comparison":"Odštampaj sačuvano poređenje")),"final report offers explicit additional print rather than restarting test");
     Capture(infoWindow,Path.Combine(output,en?"COMPARISON-UI-EN.png":"COMPARISON-UI-SR.png"));infoWindow.Close();
     // A failed reading after the test print must remain visibly incomplete.
     info.AfterTest=null; info.TestOutcome="POST_READ_FAILED";
     Check(InfoPage.Outcome(info).Contains(en?"incomplete":"nepotpun"),"post-read failure remains an incomplete result");
     // A printed report may be reopened later, after the working screen has been cleared. Comparing the
     // session file and spent-code bytes catches paths that save reset state or create activation evidence.
     Check(File.ReadAllText(Path.Combine(ok.Folder,"session.json"))==completedJson&&File.ReadAllText(claimPath)=="SYNTHETIC-SPENT-CLAIM","return to start preserves session and spent-code evidence byte for byte");
     // A new Commerce opened on the same data folder must still report the claim as spent.
     Check(new Commerce(root,data,false).IsClaimed(spentClaim),"spent code stays claimed after reopening commerce");
     w.Show(); w.UpdateLayout();Capture(w,Path.Combine(output,en?"COMPLETED-EN.png":"COMPLETED-SR.png"));
     // A new valid reading may start a separate request.
     ok.State="READ_OK"; Set(w,"record",ok); Set(w,"grant",null); Refresh(w);
     Check(request.IsEnabled,"new valid reading can begin a separate request");
     // TryEnter marks the shared gate busy, the same state a running service operation holds. Its
     // result is not checked.
     var gate=(LiteOperationGate)Get(w,"gate"); gate.TryEnter(); Refresh(w);
     Check(!read.IsEnabled&&!request.IsEnabled&&!cont.IsEnabled,"busy gate blocks all three actions");
     Check(!details.IsEnabled,"active service blocks details");
     Check(!updates.IsEnabled,"active service operation blocks updates UI");
     Check(!((Button)Get(w,"simpleClean")).IsEnabled&&!((Button)Get(w,"simpleFlush")).IsEnabled&&!((Button)Get(w,"simpleInfoPrint")).IsEnabled,"busy gate blocks maintenance and printing");
     // The gate is released before RecordOutcome so the window returns to its normal state.
     gate.Exit(); Refresh(w);typeof(LiteWindow).GetMethod("RecordOutcome",F).Invoke(w,null);
     ok.Before.Usages=new List<UsageRow>{new UsageRow{Name="Main",Usage="85%",Percent=85,Detail="2903 / 3416"},new UsageRow{Name="Main",Usage="35%",Percent=35,Detail="455 / 1300"}};
     // Consumables mix an UNKNOWN Black with three known levels for the final screenshots.
     ok.Before.Consumables=new List<ConsumableReading>{new ConsumableReading{Name="Black",Status="UNKNOWN"},new ConsumableReading{Name="Cyan",Percent=62,Status="OK"},new ConsumableReading{Name="Magenta",Percent=48,Status="OK"},new ConsumableReading{Name="Yellow",Percent=75,Status="OK"}};
     Refresh(w);w.UpdateLayout();
     // The monitor must carry an explicit printed-pages label.
     Check(Descendants((StackPanel)Get(w,"simpleMonitor")).OfType<TextBlock>().Any(x=>x.Text==(en?"PRINTED PAGES":"ODŠTAMPANE STRANICE")),"monitor explicitly labels page-count availability");
     w.Show(); w.UpdateLayout(); Capture(w,Path.Combine(output,en?"LITE-EN.png":"LITE-SR.png"));
     // A second screenshot at 460 by 700 records the narrow layout.
     w.Width=460; w.Height=700; w.UpdateLayout(); Capture(w,Path.Combine(output,en?"LITE-EN-narrow.png":"LITE-SR-narrow.png"));
     // No *.rmlicense file may exist anywhere in this pass's data folder.
     Check(!ok.WriteAuthorized&&Directory.GetFiles(data,"*.rmlicense",SearchOption.AllDirectories).Length==0,"tests neither issue licenses nor write printers");
     w.Close();
    }
    // Installs a dispatcher context on this thread, so continuations of the DEMO window's
    // asynchronous work are posted here, where Pump processes them.
    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
    // Exercise the DEMO flow in a separate window. The reset remains blocked because no payment activation exists.
    var transition=new LiteWindow(root,true,Path.Combine(output,"demo-flow")); var tg=(LiteOperationGate)Get(transition,"gate");
    var svc2=(Service)Get(transition,"service");
    // A pending L1110 record from a day earlier, saved through the window's Service, stands for
    // unfinished work from an earlier session.
    var pending=new SessionRecord{Id="OLD-L1110",Model="L1110",Serial="OLD-1110",Demo=true,State="AWAITING_RESTART",CreatedUtc=DateTime.UtcNow.AddDays(-1).ToString("o")};
    pending.Folder=Path.Combine(svc2.DataRoot,"sessions","OLD-L1110"); Directory.CreateDirectory(pending.Folder); svc2.Save(pending);
    string pendingJson=File.ReadAllText(Path.Combine(pending.Folder,"session.json"));
    // Startup resume waits for the user's refresh instead of automatically binding old work to hardware.
    typeof(LiteWindow).GetMethod("CheckPending",F).Invoke(transition,null);
    Check(Get(transition,"record")==null&&((Button)Get(transition,"simpleRead")).IsEnabled,"startup with saved L1110 does not claim it is connected or disable discovery");
    // Startup refresh populates the persistent list but deliberately leaves selection empty.
    typeof(LiteWindow).GetMethod("SimpleStartupList",F).Invoke(transition,null); Pump(tg);
    Check(svc2.History().Count==1&&Get(transition,"record")==null&&((ComboBox)Get(transition,"devices")).SelectedIndex==-1,"startup discovers only: no counter read or silent selection");
    // The visible refresh control discovers once and selects the only printer; the separate read action starts DEMO.
    Set(transition,"record",pending); Refresh(transition);
    ((Button)Get(transition,"simpleRefresh")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Pump(tg);
    // Refresh adds exactly one history entry, and that count becomes the baseline for the manual
    // read.
    Check(Get(transition,"record")!=null&&svc2.History().Count==2,"refresh automatically reads the single printer exactly once"); int countAfterRefresh=svc2.History().Count;
    Check(((ComboBox)Get(transition,"devices")).Visibility==Visibility.Visible&&((ComboBox)Get(transition,"devices")).Items.Count>0,"refresh populates persistent chooser");
    ((Button)Get(transition,"simpleRead")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    var started=DateTime.UtcNow;
    while(tg.Busy&&DateTime.UtcNow-started<TimeSpan.FromSeconds(20)){var frame=new DispatcherFrame();Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>frame.Continue=false));Dispatcher.PushFrame(frame);}
    var record=Get(transition,"record") as SessionRecord;
    Check(!tg.Busy&&record!=null&&record.Demo&&record.State=="READ_OK","manual refresh reads the selected device through DEMO backend");
    Check(svc2.History().Count==countAfterRefresh+1,"one manual refresh creates exactly one read");
    // The DEMO reading has a different serial, and the old pending session file is still
    // byte-identical.
    Check(record.Serial!=pending.Serial&&File.ReadAllText(Path.Combine(pending.Folder,"session.json"))==pendingJson,"switching printers preserves old pending session byte for byte");
    Check(!((Button)Get(transition,"simpleRequest")).IsEnabled&&!((Button)Get(transition,"simpleContinue")).IsEnabled,"DEMO cannot copy activation request or reset");
    // Two fixture devices differ only in UsbPath and Index (7 for the second), so the check can
    // tell which one was read.
    var firstDevice=Fixtures.Device(); var secondDevice=Fixtures.Device(); secondDevice.UsbPath="SECOND-DEMO-USB"; secondDevice.Index=7;
    var demoCombo=(ComboBox)Get(transition,"devices");
    // Programmatic fill with no selection, which does not start a read.
    typeof(LiteWindow).GetMethod("SimpleSetDevices",F).Invoke(transition,new object[]{new List<DeviceInfo>{firstDevice,secondDevice},null});
    // Old record and grant are planted, and the history count is taken as the baseline before the
    // user selection.
    Set(transition,"record",pending); Set(transition,"grant",new PaidGrant()); countAfterRefresh=svc2.History().Count;
    // A user-level selection must clear record and grant and start a read at once. The checks
    // below run while the gate is still busy.
    demoCombo.SelectedItem=secondDevice;
    Check(tg.Busy&&Get(transition,"record")==null&&Get(transition,"grant")==null,"selection immediately starts reading and invalidates old device and activation");
    Check(!demoCombo.IsEnabled&&!((Button)Get(transition,"simpleRequest")).IsEnabled,"selection and request locked while automatic read runs");
    // Busy automatic reading rejects both manual actions, so no modal collision or duplicate history write occurs.
    ((Button)Get(transition,"simpleRead")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    ((Button)Get(transition,"simpleRefresh")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    // The two clicks above arrive while the gate is busy. After Pump, history must have grown by
    // exactly one.
    Pump(tg);
    record=Get(transition,"record") as SessionRecord;
    // The new record's device must match the second device by both UsbPath and Index.
    Check(record!=null&&record.Device.UsbPath==secondDevice.UsbPath&&record.Device.Index==7,"automatic reading uses the explicitly chosen second printer");
    Check(svc2.History().Count==countAfterRefresh+1,"selection creates one reading; busy clicks cannot duplicate it");
    Check(!record.WriteAuthorized&&record.State=="READ_OK","automatic selection never authorizes a reset");
    // A plain reading yields a report that is not marked verified.
    var info2=InfoPage.Create(record,false);
    Check(!info2.Verified,"ordinary reading is never labeled as a verified reset");
    // CanCreate refuses a pending record, a VERIFIED record with no After snapshot and a Before
    // serial that differs from the record.
    record.State="AWAITING_RESTART"; Check(!InfoPage.CanCreate(record),"pending reset cannot produce a completion report");
    record.State="VERIFIED"; Check(!InfoPage.CanCreate(record),"verified flag without final snapshot cannot produce a report");
    record.State="READ_OK"; var beforeSerial=record.Before.Serial; record.Before.Serial="WRONG-DEVICE";
    Check(!InfoPage.CanCreate(record),"report rejects mismatched serial");
    // The serial is restored and a new baseline taken before the last list update.
    record.Before.Serial=beforeSerial;
    countAfterRefresh=svc2.History().Count;
    // List updates triggered by discovery/selection are guarded from recursive automatic reads.
    typeof(LiteWindow).GetMethod("SimpleSetDevices",F).Invoke(transition,new object[]{new List<DeviceInfo>{firstDevice,secondDevice},firstDevice});
    Check(!tg.Busy&&svc2.History().Count==countAfterRefresh,"programmatic list updates do not trigger recursive reads");
    // Clearing the selection as a user action drops record and grant without starting a read.
    demoCombo.SelectedIndex=-1; Check(Get(transition,"record")==null&&Get(transition,"grant")==null&&!tg.Busy,"empty selection clears state without starting a read");
    transition.Close();
    // Ends the application created at the start, after the last window is closed.
    app.Shutdown();
    Console.WriteLine("SIMPLE_UI_PASS: "+count+" checks; isolated synthetic data; no real discovery, reset or printing.");return 0;
   }catch(Exception ex){Console.Error.WriteLine(ex);return 1;}
  }
  // Pump the dispatcher until the gate is idle or 20 seconds have passed.
  private static void Pump(LiteOperationGate gate){
   var started=DateTime.UtcNow;
   // Each pass queues a Background-priority callback that ends a nested frame, so one PushFrame
   // processes higher-priority queued work and then returns. The loop stops when the gate is idle
   // or after 20 seconds.
   while(gate.Busy&&DateTime.UtcNow-started<TimeSpan.FromSeconds(20)){var frame=new DispatcherFrame();Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>frame.Continue=false));Dispatcher.PushFrame(frame);}
   // A gate still busy after the timeout fails the run with "refresh finishes".
   Check(!gate.Busy,"refresh finishes");
  }
  /// <summary>
  /// Lazy depth-first pre-order walk of the visual tree, parent before children. Only elements
  /// already realized in the tree are found, which is why windows are shown and laid out before
  /// searching.
  /// </summary>
  private static IEnumerable<DependencyObject> Descendants(DependencyObject parent){
   for(int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++){var child=VisualTreeHelper.GetChild(parent,i);yield return child;foreach(var descendant in Descendants(child))yield return descendant;}
  }
  private static void Capture(Window w,string path){
   // A synchronous empty Invoke at Render priority lets queued work of higher priority run first,
   // so layout is settled before rendering.
   w.UpdateLayout();Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Render,new Action(()=>{}));
   // Only the window's Content is rendered, without the frame, and the cast fails if the content
   // is not a FrameworkElement.
   var f=(FrameworkElement)w.Content;
   // The size is taken from the actual layout, truncated to whole pixels, at 96 dpi in Pbgra32.
   var bmp=new RenderTargetBitmap((int)f.ActualWidth,(int)f.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);
   // File.Create overwrites any file of the same name. The stream is disposed after the PNG is
   // written.
   bmp.Render(f);var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(bmp));using(var fs=File.Create(path))png.Save(fs);
  }
 }
}
