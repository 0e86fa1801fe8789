/*
 * Runs a self-checking sequence of UI and logic tests against LiteWindow and its helpers, using
 * synthetic devices and session records and reaching private fields and methods through
 * reflection. Run first checks the static selection, resume, parsing and meter helpers. Then, for
 * each language (Serbian first, then English), it builds an off-screen window and walks one record
 * through read, request, consent, pending restart, verified completion and report, saving PNG
 * screenshots into the output folder. A final demo-backed window covers discovery, refresh and
 * selection reads, with Pump spinning the dispatcher until the operation gate goes idle. Every
 * assertion goes through Check, which counts passes and throws on the first failure, so Run
 * returns 0 only when all checks pass and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;

namespace IxdaDor {
 internal static class SimpleUiTests {
  /// <summary>
  /// Number of passed checks, printed in the final summary line; it is only incremented after a
  /// condition holds.
  /// </summary>
  static int count;
  /// <summary>
  /// A failing condition throws with the label as its message, which aborts the rest of Run and is
  /// reported by its catch block; passing checks are logged and counted.
  /// </summary>
  static void Check(bool ok,string label){ if(!ok) throw new Exception(label); count++; Console.WriteLine("PASS "+label); }
  /// <summary>
  /// Instance non-public flags let the tests read and call private members of LiteWindow; the one
  /// static private method needs its own flags where it is invoked.
  /// </summary>
  static readonly BindingFlags F=BindingFlags.Instance|BindingFlags.NonPublic;
  /// <summary>
  /// Reads a private field by name. If the field does not exist, GetField returns null and the call
  /// throws, which fails the run like a failed check.
  /// </summary>
  static object Get(LiteWindow w,string name){ return typeof(LiteWindow).GetField(name,F).GetValue(w); }
  /// <summary>
  /// Writes a private field directly, so none of the window's own change handling runs; callers
  /// follow it with Refresh (or an explicit method call) before checking the UI.
  /// </summary>
  static void Set(LiteWindow w,string name,object value){ typeof(LiteWindow).GetField(name,F).SetValue(w,value); }
  /// <summary>
  /// Re-renders the current record and then recomputes which buttons are enabled, so state injected
  /// through Set becomes visible to the checks.
  /// </summary>
  static void Refresh(LiteWindow w){ typeof(LiteWindow).GetMethod("RenderRecord",F).Invoke(w,null); typeof(LiteWindow).GetMethod("UpdateButtons",F).Invoke(w,null); }
  internal static int Run(string root,string output){
   try {
    // Requiring a brand-new folder keeps screenshots and synthetic data from earlier runs out of
    // this one; later checks count saved history and license files and rely on starting empty.
    if(Directory.Exists(output)) throw new Exception("Use a new isolated output folder");
    Directory.CreateDirectory(output); I18n.Load(root);
    // a and b are both allowed and differ in model, raw model, index and USB path; c is disallowed
    // and exists only to be ignored.
    var a=new DeviceInfo{Allowed=true,Model="L3256",RawModel="L3256 Series",Index=1,UsbPath="TEST-A"};
    var b=new DeviceInfo{Allowed=true,Model="L1110",RawModel="L1110 Series",Index=2,UsbPath="TEST-B"};
    var c=new DeviceInfo{Allowed=false,Model="Unknown",UsbPath="TEST-C"};
    // SimpleChoose(list, previous choice) traced: only c gives null; a with c gives a; a and b
    // with no choice gives null; a and b with b chosen keeps b.
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{c},null)==null,"unsupported interface never selected");
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{a,c},null)==a,"one allowed device selected");
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{a,b},null)==null,"multiple printers require explicit choice");
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{a,b},b)==b,"explicit choice survives rediscovery");
    var removed=new List<DeviceInfo>{a,b};
    // The previous choice shares a's model name but has a different USB path, and the expected
    // null shows that matching by model alone is not enough.
    Check(LiteWindow.SimpleChoose(removed,new DeviceInfo{Model="L3256",UsbPath="REMOVED"})==null,
     "removed device not silently remapped among multiple targets");
    // Even with a single printer left, a chosen device that has disappeared yields null instead of
    // falling back to b.
    Check(LiteWindow.SimpleChoose(new List<DeviceInfo>{b},a)==null,"disconnected chosen device is not silently replaced by the sole remaining printer");
    var caption=new SimpleUsbCaption();
    // Both devices carry the same raw model text and differ only in Index, so the captions must
    // differ for the two USB interfaces to be told apart.
    Check(!Equals(caption.Convert(a,null,null,null),caption.Convert(new DeviceInfo{RawModel=a.RawModel,Index=2},null,null,null)),"identical model names distinguish USB interfaces");
    var previous=new SessionRecord{Model="L1110",Serial="OLD-1110",State="AWAITING_RESTART"};
    var fresh=new SessionRecord{Model="L3256",Serial="NEW-3256",State="READ_OK"};
    // SimpleResumePending(fresh, history): the history entry differs in model and serial, so the
    // fresh READ_OK record is returned unchanged.
    Check(LiteWindow.SimpleResumePending(fresh,new[]{previous})==fresh,"old L1110 cannot replace freshly read L3256");
    var samePending=new SessionRecord{Model="L1110",Serial="OLD-1110",State="READ_OK"};
    // Same model and serial with a READ_OK fresh read returns the historical AWAITING_RESTART
    // record, so the earlier job is resumed.
    Check(LiteWindow.SimpleResumePending(samePending,new[]{previous})==previous,"same physical printer resumes pending verification instead of a new reset");
    // samePending is reused and mutated step by step. A different serial, and then a BLOCKED fresh
    // state with the original serial, must each return the fresh record itself.
    samePending.Serial="ANOTHER-1110";
    Check(LiteWindow.SimpleResumePending(samePending,new[]{previous})==samePending,"same model with different serial stays separate");
    samePending.Serial="OLD-1110"; samePending.State="BLOCKED";
    Check(LiteWindow.SimpleResumePending(samePending,new[]{previous})==samePending,"failed fresh read cannot be hidden by a historical success");
    // inkLine builds one status row: four spaces, the name padded to 14 columns, a space, the
    // value and CRLF. For example, "Cyan" gives "    Cyan" plus ten spaces, then " [#####-----]
    // 50%  OK".
    string status=Fixtures.Status(false);
    Func<string,string,string> inkLine=(n,v)=>"    "+n.PadRight(14)+" "+v+"\r\n";
    // The rows are appended to the base fixture status and parsed against the L5290 catalog entry.
    // UNKNOWN must give no percent, while an explicit 0% EMPTY must give a real zero.
    var parsed=Parser.Snapshot(status+inkLine("Black","UNKNOWN")+inkLine("Cyan","[#####-----]  50%  OK")+inkLine("Yellow","[----------]   0%  EMPTY"),Fixtures.Device(),Fixtures.Catalog().Models["L5290"]);
    Check(!parsed.Consumables.Single(x=>x.Name=="Black").Percent.HasValue,"unknown ink is not zero");
    Check(parsed.Consumables.Single(x=>x.Name=="Cyan").Percent==50 && parsed.Consumables.Single(x=>x.Name=="Cyan").Percent.HasValue,"reported ink percentage parsed");
    Check(parsed.Consumables.Single(x=>x.Name=="Yellow").Percent==0 && parsed.Consumables.Single(x=>x.Name=="Yellow").Percent.HasValue,"explicit empty ink remains zero");
    // The second snapshot feeds an out-of-range 101% and two Black rows that disagree (50 and 55);
    // both must leave Percent empty rather than picking or clamping a value.
    var invalid=Parser.Snapshot(status+inkLine("Cyan","[##########] 101%  OK")+inkLine("Black","[#####-----] 50%  OK")+inkLine("Black","[#####-----] 55%  OK"),Fixtures.Device(),Fixtures.Catalog().Models["L5290"]);
    Check(!invalid.Consumables.Single(x=>x.Name=="Cyan").Percent.HasValue,"out of range ink remains unknown");
    Check(!invalid.Consumables.Single(x=>x.Name=="Black").Percent.HasValue,"conflicting duplicate ink remains unknown");
    // An explicit-shutdown Application keeps closing the many test windows from ending the
    // application; it is shut down after the last check.
    var app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown};
    // SimpleMeterValue yields null for a missing row, an UNKNOWN usage even when Percent is 0, and
    // a NaN percent. A 101% row with Percent 100 yields 100, bounding only the graphic.
    Check(LiteWindow.SimpleMeterValue(null)==null,"missing meter remains unknown");
    Check(LiteWindow.SimpleMeterValue(new UsageRow{Usage="UNKNOWN",Percent=0})==null,"unknown meter is never displayed as zero");
    Check(LiteWindow.SimpleMeterValue(new UsageRow{Usage="50%",Percent=Double.NaN})==null,"non-finite meter is rejected");
    Check(LiteWindow.SimpleMeterValue(new UsageRow{Usage="101%",Percent=100})==100.0,"over-limit graphic is bounded without changing displayed percentage");
    // The false pass writes "sr" and the true pass writes "en" to language.txt in a separate data
    // folder, and every label check below picks its expected text by en.
    foreach(bool en in new[]{false,true}) {
     string data=Path.Combine(output,en?"en-data":"sr-data"); Directory.CreateDirectory(data);
     File.WriteAllText(Path.Combine(data,"language.txt"),en?"en":"sr");
     // The window is placed at -10000,-10000 and kept off the taskbar so it can be shown, laid out
     // and captured without appearing on screen. The same placement is used for every dialog
     // below.
     var w=new LiteWindow(root,false,data){ShowInTaskbar=false,WindowStartupLocation=WindowStartupLocation.Manual,
      Left=-10000,Top=-10000};
     var read=(Button)Get(w,"simpleRead"); var request=(Button)Get(w,"simpleRequest");
     var cont=(Button)Get(w,"simpleContinue"); var list=(ComboBox)Get(w,"devices");
     Check(list.Visibility==Visibility.Visible,"chooser visible before discovery");
     // SimpleSetDevices(list, choice) is private, so it is invoked by reflection. One device with
     // an explicit choice stays selected; two devices with no choice leave the selection empty.
     typeof(LiteWindow).GetMethod("SimpleSetDevices",F).Invoke(w,new object[]{new List<DeviceInfo>{a},a});
     Check(list.Visibility==Visibility.Visible && list.SelectedItem==a,"one printer remains visible in chooser");
     typeof(LiteWindow).GetMethod("SimpleSetDevices",F).Invoke(w,new object[]{new List<DeviceInfo>{a,b},null});
     Check(list.Items.Count==2 && list.SelectedItem==null,"multiple devices exposed without silent first choice");
     Check(read.IsEnabled && !request.IsEnabled && !cont.IsEnabled,"initial state enables read only");
     // The synthetic record's Before reading holds 15 for the counter key and Expected holds 0, so
     // it looks like a printer that still needs a reset; the hashes are fixed-length filler.
     var record=new SessionRecord{Id="SYNTHETIC",Model="L3256",Serial="DEMO-3256",State="READ_OK",EngineHash=new string('a',64),
      DatabaseHash=new string('b',64),Device=a,Before=new Snapshot{Serial="DEMO-3256",State="IDLE",AtUtc=DateTime.UtcNow.ToString("o"),
      Values=new Dictionary<string,int>{{"0018",15}}},Expected=new Dictionary<string,int>{{"0018",0}}};
     // The device is selected while changing is true, and only then is the record injected.
     // Deselecting afterwards, with changing false, is the path the next check expects to clear
     // both record and grant.
     Set(w,"changing",true); list.SelectedItem=a; Set(w,"changing",false); Set(w,"record",record);
     Set(w,"grant",new PaidGrant()); list.SelectedIndex=-1;
     Check(Get(w,"record")==null && Get(w,"grant")==null && cont.IsEnabled==false,
      "clearing selection clears previous reading and activation context");
     // The record is injected again the same way and refreshed; with a valid reading, request,
     // code import and all three maintenance buttons must be enabled while grant stays null.
     Set(w,"changing",true); list.SelectedItem=a; Set(w,"changing",false); Set(w,"record",record);
     Refresh(w); Check(request.IsEnabled && cont.IsEnabled,"read enables request and code import");
     Check(((Button)Get(w,"simpleInfoPrint")).IsEnabled && ((Button)Get(w,"simpleClean")).IsEnabled && ((Button)Get(w,"simpleFlush")).IsEnabled && Get(w,"grant")==null,
      "test and maintenance available before reset without activation");
     // The main window is shown and laid out before the dialogs are built and captured.
     w.Show(); w.UpdateLayout();
     foreach(bool flush in new[]{false,true}) {
      // BuildSimpleMaintenance(record, flush) is built for cleaning (false) and flushing (true).
      // Its driver button is found by automation id in the rendered visual tree.
      var maintenance=(Window)typeof(LiteWindow).GetMethod("BuildSimpleMaintenance",F).Invoke(w,new object[]{record,flush});
      maintenance.ShowInTaskbar=false; maintenance.WindowStartupLocation=WindowStartupLocation.Manual;
      maintenance.Left=-10000; maintenance.Top=-10000; maintenance.Show(); maintenance.UpdateLayout();
      var open=Descendants(maintenance).OfType<Button>().Single(x=>AutomationProperties.GetAutomationId(x)=="RmMaintenanceOpenDriver");
      Check(open.Content.ToString()==(en?"Open Epson maintenance":"Otvori Epson održavanje"),"maintenance labels driver handoff without promising direct execution");
      // For cleaning the button starts enabled; for flushing it starts disabled until the dialog's
      // single checkbox is ticked (Single would throw if there were more than one).
      Check(open.IsEnabled!=flush,"flushing requires acknowledgement before driver handoff");
      if(flush) {
       Descendants(maintenance).OfType<CheckBox>().Single().IsChecked=true;
       Check(open.IsEnabled,"flushing acknowledgement enables driver handoff only");
      }
      Capture(maintenance,Path.Combine(output,(flush?"FLUSH-":"CLEAN-")+(en?"EN":"SR")+".png"));
      maintenance.Close();
     }
     // A reported error state must disable cleaning, flushing and the request button.
     record.Before.State="ERROR: UNKNOWN ERROR (0x58)";
     Refresh(w);
     Check(!((Button)Get(w,"simpleClean")).IsEnabled && !((Button)Get(w,"simpleFlush")).IsEnabled,"printer error blocks maintenance");
     Check(!request.IsEnabled,"fault does not solicit payment");
     // With the state back to IDLE and the counter already 0, a request is allowed again, but
     // ResetBlockReason still reports ACTIVATION because no grant is present.
     record.Before.State="IDLE"; record.Before.Values["0018"]=0; Refresh(w);
     Check(request.IsEnabled,"already-reset reading permits a new requested trial");
     Check((string)typeof(LiteWindow).GetMethod("ResetBlockReason",F).Invoke(w,null)=="ACTIVATION","repeat trial still requires a new activation");
     var commerce=((Service)Get(w,"service")).Commerce;
     // The request JSON is written under the data folder. Wrapping it with Message and parsing it
     // back must return it unchanged, and preparing it a second time for the same reading must
     // return identical text.
     string requestJson=RequestExchange.Prepare(commerce,record,"SINGLE",Path.Combine(data,"request-share"));
     Check(RequestExchange.Parse(RequestExchange.Message(requestJson,en))==requestJson,
      "zero-counter trial prepares a complete copyable request");
     Check(RequestExchange.Prepare(commerce,record,"SINGLE",Path.Combine(data,"request-share"))==requestJson,
      "repeated copy preserves request ID within one reading");
     // The body is taken after "&body=" (six characters) and URL-decoded, and it must parse back
     // to the exact request.
     string mail=LiteWindow.SimpleMailUri(requestJson,"test+trial@example.com",en);
     string encoded=mail.Substring(mail.IndexOf("&body=")+6);
     string body=Uri.UnescapeDataString(encoded);
     Check(mail.StartsWith("mailto:requests@tool-vendor.example?subject=")
      && RequestExchange.Parse(body)==requestJson,"completed email preserves exact request and recipient");
     bool mailRejected=false;
     // A reply address containing CRLF and an extra header line must make SimpleMailUri throw; any
     // exception counts as the rejection.
     try{ LiteWindow.SimpleMailUri(requestJson,"bad\r\nBcc:other@example.com",en);}
     catch{ mailRejected=true; }
     Check(mailRejected,"email header injection rejected");
     w.Show(); w.UpdateLayout();
     // In the request form, the preview, copy button and mail options are located by automation
     // id. The preview must be read-only, and the copy button's Tag must equal the visible text
     // exactly.
     var requestForm=(Window)typeof(LiteWindow).GetMethod("BuildSimpleRequestForm",F).Invoke(w,new object[]{requestJson});
     requestForm.ShowInTaskbar=false; requestForm.WindowStartupLocation=WindowStartupLocation.Manual;
     requestForm.Left=-10000; requestForm.Top=-10000; requestForm.Show(); requestForm.UpdateLayout();
     var preview=Descendants(requestForm).OfType<TextBox>().Single(
      x=>AutomationProperties.GetAutomationId(x)=="RmRequestPreview");
     var copy=Descendants(requestForm).OfType<Button>().Single(
      x=>AutomationProperties.GetAutomationId(x)=="RmCopyRequest");
     var mailOptions=Descendants(requestForm).OfType<Expander>().Single(
      x=>AutomationProperties.GetAutomationId(x)=="RmRequestMailOptions");
     Check(preview.IsVisible && preview.IsReadOnly && copy.IsVisible && copy.IsEnabled && !mailOptions.IsExpanded,
      "preview and copying are immediately available without email");
     Check(preview.Text==(string)copy.Tag && RequestExchange.Parse((string)copy.Tag)==requestJson,
      "copy includes the exact visible request accepted by administrator parser");
     Check(preview.Text.Contains("DEMO-3256") && preview.Text.Contains("IDLE")
      && preview.Text.Contains(en?"Read at:":"Očitano:"),
      "preview includes serial, reported status and reading time");
     Check(!preview.Text.Contains(en?"sent successfully":"uspešno poslat"),
      "preview never claims delivery");
     Capture(requestForm,Path.Combine(output,en?"COPY-REQUEST-EN.png":"COPY-REQUEST-SR.png"));
     // The expander is opened and laid out before the send button and email box are looked up,
     // since they are only searched for after expansion.
     mailOptions.IsExpanded=true; requestForm.UpdateLayout();
     var send=Descendants(requestForm).OfType<Button>().Single(
      x=>AutomationProperties.GetAutomationId(x)=="RmSendRequest");
     var email=Descendants(requestForm).OfType<TextBox>().Single(
      x=>AutomationProperties.GetAutomationId(x)=="RmRequestEmail");
     // Send stays disabled with an empty reply email and becomes enabled once a well-formed
     // address is entered.
     Check(!send.IsEnabled,"request form requires valid reply email");
     email.Text="customer@example.com";
     Check(send.IsEnabled && send.Content.ToString()==(en?"Open completed email":"Otvori popunjen mejl"),
      "offline form labels email composition rather than claiming automatic delivery");
     Capture(requestForm,Path.Combine(output,en?"REQUEST-FORM-EN.png":"REQUEST-FORM-SR.png"));
     requestForm.Close();
     // The consent dialog must have no text box for typing a serial, and its confirm button is
     // gated by the single checkbox. Ticking it must leave the record's serial unchanged and
     // WriteAuthorized false.
     var consentWindow=(Window)typeof(LiteWindow).GetMethod("BuildSimpleConsent",F).Invoke(w,new object[]{record});
     consentWindow.ShowInTaskbar=false; consentWindow.WindowStartupLocation=WindowStartupLocation.Manual;
     consentWindow.Left=-10000; consentWindow.Top=-10000; consentWindow.Show(); consentWindow.UpdateLayout();
     var confirmReset=Descendants(consentWindow).OfType<Button>().Single(
      x=>AutomationProperties.GetAutomationId(x)=="RmConfirmReset");
     var consent=Descendants(consentWindow).OfType<CheckBox>().Single();
     Check(!confirmReset.IsEnabled && !Descendants(consentWindow).OfType<TextBox>().Any(),
      "consent requires physical servicing without manual serial entry");
     consent.IsChecked=true;
     Check(confirmReset.IsEnabled && record.Serial=="DEMO-3256" && !record.WriteAuthorized,
      "automatic serial identity retained without authorizing a write");
     Capture(consentWindow,Path.Combine(output,en?"CONSENT-EN.png":"CONSENT-SR.png"));
     consentWindow.Close();
     // The zero-counter screen is captured before a grant is injected. With the grant,
     // ResetBlockReason becomes null, and WriteAuthorized must still be false.
     w.Show(); w.UpdateLayout(); Capture(w,Path.Combine(output,en?"ZERO-REQUEST-EN.png":"ZERO-REQUEST-SR.png")); Set(w,"grant",new PaidGrant());
     Refresh(w);
     Check(((string)typeof(LiteWindow).GetMethod("ResetBlockReason",F).Invoke(w,null))==null,
      "new activation reaches physical consent for repeat trial");
     Check(!record.WriteAuthorized,"allowing repeated trial does not authorize a write");
     Set(w,"grant",null);
     // The counter goes back to 15 and the reading is backdated by 11 minutes, which must be
     // treated as stale. A current timestamp plus a grant then moves the third step to the confirm
     // title instead of enabling the request.
     record.Before.Values["0018"]=15;
     record.Before.AtUtc=DateTime.UtcNow.AddMinutes(-11).ToString("o"); Refresh(w);
     Check(!request.IsEnabled,"stale reading blocks request");
     record.Before.AtUtc=DateTime.UtcNow.ToString("o"); Set(w,"grant",new PaidGrant()); Refresh(w);
     Check(!request.IsEnabled && ((TextBlock)Get(w,"simpleThirdTitle")).Text==(en?"Confirm reset":"Potvrdi reset"),
      "activation advances third step without performing reset");
     Check(!record.WriteAuthorized,"UI transition does not authorize a write");
     // AWAITING_RESTART is the restart-pending state: maintenance is blocked, another read and
     // code continuation stay possible, and the restart banner is docked at the top.
     record.State="AWAITING_RESTART";
     Check(Labels.CanVerify(record.State),"fixture uses restart-pending state");
     Check(!LiteWindow.SimpleMaintenanceAllowed(record),"pending reset blocks maintenance until verification");
     Refresh(w);
     Check(read.IsEnabled && !request.IsEnabled && cont.IsEnabled,
      "pending job allows another read but blocks a new request for that job");
     Check(((TextBlock)Get(w,"simpleThirdTitle")).Text==(en?"Verify after power-on":"Proveri posle paljenja"),
      "third step switches to verification");
     var restart=(Border)Get(w,"simpleRestart");
     Check(restart.Visibility==Visibility.Visible && DockPanel.GetDock(restart)==Dock.Top,
      "restart warning pinned above scrolling content");
     w.Show(); w.UpdateLayout(); Capture(w,Path.Combine(output,en?"RESTART-EN.png":"RESTART-SR.png"));
     // A fixed update time gives the banner hint a known formatted value to look for.
     record.UpdatedUtc="2026-11-12T13:40:51Z";
     // earlierFresh is a new READ_OK reading for the same model and serial. Both records are
     // serialized first so the later comparison can prove that accepting the reading changed
     // neither.
     var earlierFresh=new SessionRecord{Id="FRESH-READ",Model=record.Model,Serial=record.Serial,State="READ_OK",
      Before=new Snapshot{Serial=record.Serial,State="IDLE",Usages=new List<UsageRow>{
       new UsageRow{Name="Main",Usage="7%",Percent=7,Detail="91 / 1300"}}}};
     string pendingBefore=Json.Write(record), freshBefore=Json.Write(earlierFresh);
     // SimpleAcceptReading resumes the pending record and RecordOutcome writes the result text.
     // The banner must call the job earlier, the result must deny a new reset, and the device
     // details must show the fresh 7% reading.
     typeof(LiteWindow).GetMethod("SimpleAcceptReading",F).Invoke(w,new object[]{earlierFresh,new[]{record}});
     typeof(LiteWindow).GetMethod("RecordOutcome",F).Invoke(w,null);
     Refresh(w);
     Check(((TextBlock)Get(w,"simpleRestartTitle")).Text==
      (en?"EARLIER OPERATION NEEDS VERIFICATION":"RANIJI POSTUPAK ČEKA PROVERU"),
      "resumed job is explicitly historical, not a new reset");
     Check(((TextBlock)Get(w,"simpleRestartHint")).Text.Contains("12.11.2026.")
      && ((TextBlock)Get(w,"simpleRestartHint")).Text.Contains(en?"NO new reset":"NIJE pokrenut"),
      "banner includes earlier time and denies a new write");
     Check(((TextBlock)Get(w,"result")).Text.Contains(en?"did not perform a reset":"nije izvršilo reset"),
      "read outcome never claims a fresh reset");
     Check(((TextBlock)Get(w,"simpleDeviceDetails")).Text.Contains("7%"),
      "device details show fresh reading rather than old post-write values");
     Check(!request.IsEnabled && cont.IsEnabled && request.ToolTip.ToString().Contains(en?"step 3":"koraku 3"),
      "pending request explains verification prerequisite");
     Check(Json.Write(record)==pendingBefore && Json.Write(earlierFresh)==freshBefore,
      "resuming does not mutate either record or authorize writes");
     Capture(w,Path.Combine(output,en?"RESUMED-EN.png":"RESUMED-SR.png"));
     // SimpleCompleteVerified must keep the record both while it is AWAITING_RESTART and after
     // VERIFY_FAILED; only a VERIFIED record with an After snapshot is completed further down.
     typeof(LiteWindow).GetMethod("SimpleCompleteVerified",F).Invoke(w,null);
     Check(Get(w,"record")==record,"pending verification is never discarded by completion");
     record.State="VERIFY_FAILED";
     typeof(LiteWindow).GetMethod("SimpleCompleteVerified",F).Invoke(w,null);
     Check(Get(w,"record")==record,"failed verification is never cleared as success");
     record.State="VERIFIED";
     record.After=new Snapshot{State="IDLE",Serial=record.Serial,Usages=new List<UsageRow>{new UsageRow{Name="Main",Usage="0%",Percent=0,Detail="0 / 3416"}}};
     Refresh(w);
     Check(!cont.IsEnabled && read.IsEnabled,"verified record cannot repeat reset");
     var service=(Service)Get(w,"service");
     // The record is saved into its session folder, and a fake spent-code claim file is written
     // under commerce/claims. WriteAllText needs that folder to exist already, and both files are
     // compared byte for byte after completion.
     record.Folder=Path.Combine(data,"sessions",record.Id); Directory.CreateDirectory(record.Folder);
     service.Save(record);
     string sessionFile=Path.Combine(record.Folder,"session.json");
     string sessionBeforeComplete=File.ReadAllText(sessionFile);
     string spentCode=new string('a',32);
     string spentClaim=Path.Combine(data,"commerce","claims",spentCode+".json");
     File.WriteAllText(spentClaim,"SYNTHETIC-SPENT-CLAIM");
     // Completing a verified record must clear record, grant and the device list, collapse the
     // banner and return to the first step, while keeping the record as simpleCompleted for export
     // and the info page.
     typeof(LiteWindow).GetMethod("SimpleCompleteVerified",F).Invoke(w,null); Refresh(w);
     Check(Get(w,"record")==null && Get(w,"grant")==null && list.SelectedItem==null &&
      list.Items.Count==0,"verified completion clears device reading and code from working screen");
     Check(restart.Visibility==Visibility.Collapsed,
      "restart banner clears only after verified completion");
     Check(read.IsEnabled && !request.IsEnabled && !cont.IsEnabled &&
      ((TextBlock)Get(w,"simpleThirdTitle")).Text==(en?"Enter code":"Unesi kod"),
      "completed workflow returns to first step");
     Check(Get(w,"simpleCompleted")==record && ((Button)Get(w,"export")).IsEnabled,
      "completed report remains exportable from initial screen");
     Check(((TextBlock)Get(w,"identity")).Text==record.Model &&
      ((TextBlock)Get(w,"state")).Text.Contains(en?"READY":"SPREMAN"),
      "final status remains visible after consuming activation");
     Check(((Button)Get(w,"simpleInfoPrint")).IsEnabled,
      "verified completion offers test and info page");
     // Before now holds two Main rows and After gains a second row, so the report can be checked
     // for keeping the 12% before value and the 0% after value per position.
     record.Before.Usages=new List<UsageRow>{
      new UsageRow{Name="Main",Usage="0%",Percent=0,Detail="0 / 3416"},
      new UsageRow{Name="Main",Usage="12%",Percent=12,Detail="160 / 1300"}};
     record.After.AtUtc=DateTime.UtcNow.ToString("o");
     record.After.Usages.Add(new UsageRow{Name="Main",Usage="0%",Percent=0,Detail="0 / 1300"});
     var info=InfoPage.Create(record,en);
     Check(info.Verified && InfoPage.Facts(info).Any(x=>x.Contains(en?"unavailable":"nije dostupno")),
      "report retains verification and does not invent page total");
     Check(info.BeforeReset.Usages[1].Usage=="12%" && info.AfterReset.Usages[1].Usage=="0%",
      "reset report retains original 12% and verified zero separately");
     // Mutating the source record after InfoPage.Create must not change the report, which shows
     // that the report holds its own copies.
     record.Before.Usages[1].Usage="99%";
     Check(info.BeforeReset.Usages[1].Usage=="12%","original reset snapshot is detached");
     record.Before.Usages[1].Usage="12%";
     // A JSON round-trip makes an independent copy, so clearing or replacing Before here leaves
     // record untouched. A missing Before, or one from another serial, gives a null BeforeReset.
     var missingReset=Json.Read<SessionRecord>(Json.Write(record));
     missingReset.Before=null;
     Check(InfoPage.Create(missingReset,en).BeforeReset==null,"missing original reading remains unavailable, never zero");
     missingReset.Before=new Snapshot{Serial="OTHER",State="IDLE"};
     Check(InfoPage.Create(missingReset,en).BeforeReset==null,
      "original reading from another serial is never included");
     record.After.Usages[0].Usage="99%";
     Check(info.Counters[0].Contains("0%") && !info.Counters[0].Contains("99%"),"report is detached from subsequent state changes");
     record.After.Usages[0].Usage="0%";
     // The report is drawn with InfoPage.Draw onto a white bitmap at resolution 100 and saved as
     // PNG.
     using(var bmp=new System.Drawing.Bitmap(827,1169)) {
      bmp.SetResolution(100,100);
      using(var g=System.Drawing.Graphics.FromImage(bmp)) { g.Clear(System.Drawing.Color.White); InfoPage.Draw(g,info,1,3); }
      bmp.Save(Path.Combine(output,en?"INFO-PAGE-EN.png":"INFO-PAGE-SR.png"),System.Drawing.Imaging.ImageFormat.Png);
     }
     var infoPreview=(Window)typeof(LiteWindow).GetMethod("BuildInfoPreview",F).Invoke(w,new object[]{record,info});
     infoPreview.ShowInTaskbar=false; infoPreview.WindowStartupLocation=WindowStartupLocation.Manual;
     infoPreview.Left=-10000; infoPreview.Top=-10000; infoPreview.Show(); infoPreview.UpdateLayout();
     var copies=Descendants(infoPreview).OfType<ComboBox>().Single(
      x=>AutomationProperties.GetAutomationId(x)=="RmInfoCopies");
     // The copies chooser must offer exactly ten items with 1 selected.
     Check(copies.Items.Count==10 && (int)copies.SelectedItem==1,"info preview defaults to one sheet and bounds copies to ten");
     Capture(infoPreview,Path.Combine(output,en?"INFO-PREVIEW-EN.png":"INFO-PREVIEW-SR.png"));
     infoPreview.Close();
     // printedFresh is a newer reading taken for a test print; SetBefore must fill the before-test
     // side without touching the reset comparison, and the outcome stays AWAITING_OUTPUT until an
     // after reading exists.
     var printedFresh=new Snapshot{Serial=record.Serial,State="IDLE",AtUtc="2026-11-17T12:00:00Z",
      Usages=new List<UsageRow>{
       new UsageRow{Name="Main",Usage="15%",Percent=15,Detail="200 / 1300"},
       new UsageRow{Name="Main",Usage="82%",Percent=82,Detail="2802 / 3416"}}};
     InfoPage.SetBefore(info,printedFresh);
     info.RequestedSheets=3; info.ConfirmedSheets=3;
     Check(info.BeforeReset.Usages[1].Usage=="12%" && info.AfterReset.Usages[1].Usage=="0%",
      "fresh print reading cannot overwrite reset comparison");
     Check(info.AfterTest==null && info.TestOutcome=="AWAITING_OUTPUT",
      "pre-test page never invents after-test values");
     // afterTest is a JSON copy of printedFresh, 90 seconds later, with the first row raised from
     // 15% to 16%. SetAfter sets COMPLETED, and later edits to afterTest must not reach the
     // report.
     var afterTest=Json.Read<Snapshot>(Json.Write(printedFresh));
     afterTest.AtUtc="2026-11-17T12:01:30Z";
     afterTest.Usages[0].Usage="16%"; afterTest.Usages[0].Percent=16; afterTest.Usages[0].Detail="208 / 1300";
     InfoPage.SetAfter(info,afterTest);
     Check(info.TestOutcome=="COMPLETED" && info.BeforeTest.Usages[0].Usage=="15%" && info.AfterTest.Usages[0].Usage=="16%",
      "comparison retains distinct before and after snapshots");
     Check(info.BeforeReset.Usages[1].Usage=="12%" && info.AfterReset.Usages[1].Usage=="0%",
      "post-print reading cannot overwrite reset comparison");
     afterTest.Usages[0].Usage="99%";
     Check(info.AfterTest.Usages[0].Usage=="16%","comparison cannot be changed through source mutation");
     // SetAfter must throw InvalidOperationException both for another serial and for a timestamp
     // older than the before-test reading; only that exception type is counted.
     bool wrongSerial=false;
     afterTest.Serial="OTHER";
     try{InfoPage.SetAfter(info,afterTest);}catch(InvalidOperationException){wrongSerial=true;}
     Check(wrongSerial,"comparison rejects another serial");
     afterTest.Serial=record.Serial;
     bool older=false;
     afterTest.AtUtc="2026-11-16T12:00:00Z";
     try{InfoPage.SetAfter(info,afterTest);}catch(InvalidOperationException){older=true;}
     Check(older,"comparison rejects older post-test timestamp");
     // SaveInfoImage is static, so it is invoked with static flags and a null target.
     typeof(LiteWindow).GetMethod("SaveInfoImage",BindingFlags.Static|BindingFlags.NonPublic)
      .Invoke(null,new object[]{info,Path.Combine(output,en?"COMPARISON-EN.png":"COMPARISON-SR.png")});
     var comparisonWindow=(Window)typeof(LiteWindow).GetMethod("BuildInfoWindow",F)
      .Invoke(w,new object[]{record,info,true});
     comparisonWindow.ShowInTaskbar=false; comparisonWindow.WindowStartupLocation=WindowStartupLocation.Manual;
     comparisonWindow.Left=-10000; comparisonWindow.Top=-10000; comparisonWindow.Show(); comparisonWindow.UpdateLayout();
     Check(Descendants(comparisonWindow).OfType<Button>().Any(x=>Convert.ToString(x.Content)==
      (en?"Print saved comparison":"Odštampaj sačuvano poređenje")),
      "final report offers explicit additional print rather than restarting test");
     Capture(comparisonWindow,Path.Combine(output,en?"COMPARISON-UI-EN.png":"COMPARISON-UI-SR.png"));
     comparisonWindow.Close();
     // Dropping the after-test reading and marking POST_READ_FAILED must make the outcome text
     // report an incomplete result.
     info.AfterTest=null; info.TestOutcome="POST_READ_FAILED";
     Check(InfoPage.Outcome(info).Contains(en?"incomplete":"nepotpun"),"post-read failure remains an incomplete result");
     // The session file and spent claim must be unchanged after completion, and a fresh Commerce
     // over the same data must still see the code as claimed.
     Check(File.ReadAllText(sessionFile)==sessionBeforeComplete &&
      File.ReadAllText(spentClaim)=="SYNTHETIC-SPENT-CLAIM",
      "return to start preserves session and spent-code evidence byte for byte");
     Check(new Commerce(root,data,false).IsClaimed(spentCode),
      "spent code stays claimed after reopening commerce");
     w.Show(); w.UpdateLayout(); Capture(w,Path.Combine(output,en?"COMPLETED-EN.png":"COMPLETED-SR.png"));
     // Putting the record back to READ_OK with no grant must enable a new request. Holding the
     // operation gate then disables read, request, continue, maintenance and printing until Exit.
     record.State="READ_OK"; Set(w,"record",record); Set(w,"grant",null); Refresh(w);
     Check(request.IsEnabled,"new valid reading can begin a separate request");
     var gate=(LiteOperationGate)Get(w,"gate"); gate.TryEnter(); Refresh(w);
     Check(!read.IsEnabled && !request.IsEnabled && !cont.IsEnabled,"busy gate blocks all three actions");
     Check(!((Button)Get(w,"simpleClean")).IsEnabled &&
      !((Button)Get(w,"simpleFlush")).IsEnabled &&
      !((Button)Get(w,"simpleInfoPrint")).IsEnabled,
      "busy gate blocks maintenance and printing");
     gate.Exit(); Refresh(w);
     typeof(LiteWindow).GetMethod("RecordOutcome",F).Invoke(w,null);
     // Usage rows and ink readings are filled in, including one UNKNOWN ink, so the monitor panel
     // renders its labelled sections before the normal and 460x700 screenshots.
     record.Before.Usages=new List<UsageRow>{
      new UsageRow{Name="Main",Usage="85%",Percent=85,Detail="2903 / 3416"},
      new UsageRow{Name="Main",Usage="35%",Percent=35,Detail="455 / 1300"}};
     record.Before.Consumables=new List<ConsumableReading>{
      new ConsumableReading{Name="Black",Status="UNKNOWN"},
      new ConsumableReading{Name="Cyan",Percent=62,Status="OK"},
      new ConsumableReading{Name="Magenta",Percent=48,Status="OK"},
      new ConsumableReading{Name="Yellow",Percent=75,Status="OK"}};
     Refresh(w); w.UpdateLayout();
     Check(Descendants((StackPanel)Get(w,"simpleMonitor")).OfType<TextBlock>().Any(
      x=>x.Text==(en?"PRINTED PAGES":"ODŠTAMPANE STRANICE")),"monitor explicitly labels page-count availability");
     w.Show(); w.UpdateLayout(); Capture(w,Path.Combine(output,en?"LITE-EN.png":"LITE-SR.png"));
     w.Width=460; w.Height=700; w.UpdateLayout(); Capture(w,Path.Combine(output,en?"LITE-EN-narrow.png":"LITE-SR-narrow.png"));
     // No license files may exist anywhere under this language's data folder, and the record must
     // still not be write-authorized.
     Check(!record.WriteAuthorized && Directory.GetFiles(data,"*.rmlicense",SearchOption.AllDirectories).Length==0,
      "tests neither issue licenses nor write printers");
     w.Close();
    }

    // Drive actual refresh buttons through DEMO discovery, selection and counter reads.
    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
    // This window is created with true and its own data folder, and its readings come back marked
    // Demo. A day-old AWAITING_RESTART session for another printer is saved first.
    var live=new LiteWindow(root,true,Path.Combine(output,"demo-flow"));
    var liveGate=(LiteOperationGate)Get(live,"gate"); var liveService=(Service)Get(live,"service");
    var pending=new SessionRecord{Id="OLD-L1110",Model="L1110",Serial="OLD-1110",Demo=true,State="AWAITING_RESTART",
     CreatedUtc=DateTime.UtcNow.AddDays(-1).ToString("o")};
    pending.Folder=Path.Combine(liveService.DataRoot,"sessions",pending.Id);
    Directory.CreateDirectory(pending.Folder); liveService.Save(pending);
    string oldAfterResume=File.ReadAllText(Path.Combine(pending.Folder,"session.json"));
    // CheckPending must not load the saved L1110 session as the current record, and reading must
    // stay enabled.
    typeof(LiteWindow).GetMethod("CheckPending",F).Invoke(live,null);
    Check(Get(live,"record")==null && ((Button)Get(live,"simpleRead")).IsEnabled,
     "startup with saved L1110 does not claim it is connected or disable discovery");
    typeof(LiteWindow).GetMethod("SimpleStartupList",F).Invoke(live,null);
    Pump(liveGate);
    // After startup discovery the only history entry is the saved pending session, and nothing is
    // selected or read.
    Check(liveService.History().Count==1 && Get(live,"record")==null &&
     ((ComboBox)Get(live,"devices")).SelectedIndex==-1,
     "startup discovers only: no counter read or silent selection");
    // The pending record is injected before Refresh is clicked; the automatic read must replace it
    // and add exactly one history entry.
    Set(live,"record",pending); Refresh(live);
    ((Button)Get(live,"simpleRefresh")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    Pump(liveGate);
    Check(Get(live,"record")!=null && liveService.History().Count==2,
     "refresh automatically reads the single printer exactly once");
    int afterRefresh=liveService.History().Count;
    Check(((ComboBox)Get(live,"devices")).Visibility==Visibility.Visible &&
     ((ComboBox)Get(live,"devices")).Items.Count>0,
     "refresh populates persistent chooser");
    ((Button)Get(live,"simpleRead")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    // Same wait as Pump, but without its final check; the check that follows asserts that the gate
    // is no longer busy.
    var started=DateTime.UtcNow; while(liveGate.Busy && DateTime.UtcNow-started<TimeSpan.FromSeconds(20)) {
     var frame=new DispatcherFrame();
     Dispatcher.CurrentDispatcher.BeginInvoke(
      DispatcherPriority.Background,new Action(()=>frame.Continue=false));
     Dispatcher.PushFrame(frame);
    }
    var liveRecord=Get(live,"record") as SessionRecord;
    Check(!liveGate.Busy && liveRecord!=null && liveRecord.Demo && liveRecord.State=="READ_OK",
     "manual refresh reads the selected device through DEMO backend");
    Check(liveService.History().Count==afterRefresh+1,"one manual refresh creates exactly one read");
    // The new reading must belong to a different serial, and the pending session file must be
    // byte-identical to what was saved.
    Check(liveRecord.Serial!=pending.Serial && File.ReadAllText(Path.Combine(pending.Folder,"session.json"))==oldAfterResume,
     "switching printers preserves old pending session byte for byte");
    Check(!((Button)Get(live,"simpleRequest")).IsEnabled && !((Button)Get(live,"simpleContinue")).IsEnabled,
     "DEMO cannot copy activation request or reset");

    // Selection itself starts exactly one read and invalidates the old printer and activation context.
    var firstDemo=Fixtures.Device();
    var secondDemo=Fixtures.Device();
    secondDemo.UsbPath="SECOND-DEMO-USB"; secondDemo.Index=7;
    var deviceList=(ComboBox)Get(live,"devices");
    typeof(LiteWindow).GetMethod("SimpleSetDevices",F).Invoke(live,new object[]{new List<DeviceInfo>{firstDemo,secondDemo},null});
    Set(live,"record",pending); Set(live,"grant",new PaidGrant());
    afterRefresh=liveService.History().Count;
    // A user-style selection must enter the gate at once and clear record and grant. The two
    // clicks that follow arrive while it is busy and must not add a second history entry.
    deviceList.SelectedItem=secondDemo;
    Check(liveGate.Busy && Get(live,"record")==null && Get(live,"grant")==null,
     "selection immediately starts reading and invalidates old device and activation");
    Check(!deviceList.IsEnabled && !((Button)Get(live,"simpleRequest")).IsEnabled,
     "selection and request locked while automatic read runs");
    ((Button)Get(live,"simpleRead")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    ((Button)Get(live,"simpleRefresh")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    Pump(liveGate);
    liveRecord=Get(live,"record") as SessionRecord;
    Check(liveRecord!=null && liveRecord.Device.UsbPath==secondDemo.UsbPath &&
     liveRecord.Device.Index==secondDemo.Index,
     "automatic reading uses the explicitly chosen second printer");
    Check(liveService.History().Count==afterRefresh+1,
     "selection creates one reading; busy clicks cannot duplicate it");
    Check(!liveRecord.WriteAuthorized && liveRecord.State=="READ_OK",
     "automatic selection never authorizes a reset");
    // InfoPage.CanCreate is traced on the live record: AWAITING_RESTART is refused, VERIFIED
    // without an After snapshot is refused, and a mismatched Before serial is refused. Each field
    // is restored after its check.
    var demoInfo=InfoPage.Create(liveRecord,false);
    Check(!demoInfo.Verified,"ordinary reading is never labeled as a verified reset");
    liveRecord.State="AWAITING_RESTART";
    Check(!InfoPage.CanCreate(liveRecord),"pending reset cannot produce a completion report");
    liveRecord.State="VERIFIED";
    Check(!InfoPage.CanCreate(liveRecord),"verified flag without final snapshot cannot produce a report");
    liveRecord.State="READ_OK";
    var correctSerial=liveRecord.Before.Serial;
    liveRecord.Before.Serial="WRONG-DEVICE";
    Check(!InfoPage.CanCreate(liveRecord),"report rejects mismatched serial");
    liveRecord.Before.Serial=correctSerial;

    // Programmatic selection-list updates are separate from user selection.
    afterRefresh=liveService.History().Count;
    // Passing an explicit choice to SimpleSetDevices changes the selection without starting a
    // read, while clearing the selection afterwards clears record and grant without one.
    typeof(LiteWindow).GetMethod("SimpleSetDevices",F).Invoke(live,new object[]{new List<DeviceInfo>{firstDemo,secondDemo},firstDemo});
    Check(!liveGate.Busy && liveService.History().Count==afterRefresh,
     "programmatic list updates do not trigger recursive reads");
    deviceList.SelectedIndex=-1;
    Check(Get(live,"record")==null && Get(live,"grant")==null && !liveGate.Busy,
     "empty selection clears state without starting a read");
    live.Close();

    // Shutdown is explicit because of the shutdown mode set above; the return value 0 is the
    // success code, and the catch returns 1.
    app.Shutdown();
    Console.WriteLine("SIMPLE_UI_PASS: "+count+" checks; isolated synthetic data; no real discovery, reset or printing.");
    return 0;
   } catch(Exception e) { Console.Error.WriteLine(e); return 1; }
  }
  /// <summary>
  /// Spins the current dispatcher until the gate is idle or 20 seconds pass. Each frame is ended by
  /// a Background-priority callback, so queued work of higher priority runs before the loop tests
  /// Busy again; a gate still busy at the timeout fails the check.
  /// </summary>
  static void Pump(LiteOperationGate gate) {
   var started=DateTime.UtcNow;
   while(gate.Busy && DateTime.UtcNow-started<TimeSpan.FromSeconds(20)) {
    var frame=new DispatcherFrame();
    Dispatcher.CurrentDispatcher.BeginInvoke(
     DispatcherPriority.Background,new Action(()=>frame.Continue=false));
    Dispatcher.PushFrame(frame);
   }
   Check(!gate.Busy,"refresh finishes");
  }
  /// <summary>
  /// Lazily walks the visual tree depth-first, yielding each child before its own children; only
  /// realized visuals are found, so windows are shown and laid out before they are searched.
  /// </summary>
  static IEnumerable<DependencyObject> Descendants(DependencyObject parent) {
   for(int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++) {
    var child=VisualTreeHelper.GetChild(parent,i);
    yield return child;
    foreach(var descendant in Descendants(child)) yield return descendant;
   }
  }
  /// <summary>
  /// An empty Render-priority Invoke lets pending rendering run first, then the window's content
  /// element, not its frame, is rendered at 96 dpi into a PNG file. Its actual size is truncated to
  /// whole pixels.
  /// </summary>
  static void Capture(Window w,string path) {
   w.UpdateLayout();
   Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Render,new Action(()=>{}));
   var element=(FrameworkElement)w.Content;
   var target=new System.Windows.Media.Imaging.RenderTargetBitmap((int)element.ActualWidth,(int)element.ActualHeight,96,96,
    PixelFormats.Pbgra32);
   target.Render(element);
   var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();
   encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
   using(var stream=File.Create(path)) encoder.Save(stream);
  }
 }
}
