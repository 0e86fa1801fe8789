/*
 * Two user-triggered procedures hand a selected USB Epson printer to Windows printing and record
 * each step as JSON in a fresh timestamped folder under the service data root. Both run inside
 * Work with bilingual progress text, and both first resolve exactly one print queue for the
 * device; no queue means nothing is started. Maintenance opens the Epson driver's own dialog and
 * records that its outcome is unverified. The paper test sends a drawn info page, asks the user to
 * confirm how many sheets came out and, on the full path, compares device status read before and
 * after printing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;

namespace IxdaDor {
public sealed partial class LiteWindow : Window {
/// <summary>
/// Returns silently when another operation holds the gate, in demo mode, or when the target fails
/// SimpleMaintenanceAllowed. flushing only changes the action label written to the handoff record.
/// </summary>
async void StartSimpleMaintenance(SessionRecord target,bool flushing){
if(gate.Busy||demo||!SimpleMaintenanceAllowed(target))return;
await Work("Proveravam uređaj i otvaram Epson održavanje…","Checking device and opening Epson maintenance…",async()=>{
var folder=Path.Combine(service.DataRoot,"maintenance",Files.Stamp());Directory.CreateDirectory(folder);
var before=await Task.Run(()=>service.ReadTestStatus(target.Device,target.Serial,Path.Combine(folder,"before")));
// The status is read and saved under "before" first, so a refused state still leaves its evidence
// in the folder.
if(!Parser.OperationalState(before.State))throw new InvalidOperationException(T("Održavanje nije otvoreno. Štampač prijavljuje: ","Maintenance was not opened. Printer reports: ")+before.State);
List<PrintQueueInfo> queues=await Task.Run(()=>PrintServices.List());
var q=UsbQueueResolver.Resolve(target.Device,queues,queueChoice.For(target),UsbQueueResolver.DevicePathForPort);
if(q==null)throw new InvalidOperationException(T("Nema jednoznačnog Epson reda za izabrani USB štampač. Proveri njegov drajver i vezu; postupak nije pokrenut.","No unique Epson queue matches the selected USB printer. Check its driver and connection; no procedure was started."));
// The handoff is written before the blocking driver call, so the folder shows which queue and
// action were attempted even if the call never returns.
Files.Atomic(Path.Combine(folder,"driver-handoff.json"),Json.Write(new{model=target.Model,serial=target.Serial,action=flushing?"FLUSHING_OPTIONS":"HEAD_CLEANING",queue=q.Display,state="OPENING_DRIVER",verified=false}));
// DeviceLease is held only for the duration of the dialog, and the window handle is passed as its
// owner.
int rc;using(new DeviceLease())rc=DriverMaintenance.OpenDialog(new WindowInteropHelper(this).Handle,q);
Files.Atomic(Path.Combine(folder,"driver-result.json"),Json.Write(new{returnCode=rc,state="DRIVER_RETURNED",verificationState="NOT_VERIFIED",checkedAtUtc=DateTime.UtcNow.ToString("o")}));
// Only a negative return code counts as failure; zero or positive codes still end in a notice that
// says completion is unverified.
if(rc<0)throw new IOException(T("Epson drajver nije otvorio održavanje.","The Epson driver could not open maintenance."));
Notice("Epson prozor je zatvoren. Ako si pokrenuo postupak, sačekaj da štampač završi, zatim uradi test. RM nije potvrdio izvršenje čišćenja ili ispiranja.","The Epson dialog closed. If you started a procedure, wait for the printer to finish, then run a test. RM has not verified cleaning or flushing completion.",folder);});
}
async void StartPaperTest(SessionRecord target,InfoPageData data,int copies,bool reportOnly){
// completed stays null on every early exit and is set only once the non-report path finishes.
if(gate.Busy||demo||target.Demo||!InfoPage.CanCreate(target))return;InfoPageData completed=null;
await Work("Šaljem RM test i info stranu…","Sending RM test and info page…",async()=>{
var queues=await Task.Run(()=>PrintServices.ListAll());
var q=UsbQueueResolver.Resolve(target.Device,queues,queueChoice.For(target),UsbQueueResolver.DevicePathForPort);
if(q==null)throw new InvalidOperationException(T("Nema jednoznačnog Windows reda za ovaj USB štampač. Proveri vezu i drajver; ništa nije poslato.","No unique Windows queue matches this USB printer. Check connection and driver; nothing was sent."));
// Declining returns from the lambda before any folder is created, so a cancelled test leaves
// nothing on disk.
if(!Confirm(T("Poslati RM test i info stranu?","Send the RM test and info page?")+"\nEpson "+target.Model+" · "+target.Serial+"\n"+q.Display+"\n"+T("A4 listova: ","A4 sheets: ")+copies))return;
string folder=Path.Combine(service.DataRoot,"paper-tests",Files.Stamp());Directory.CreateDirectory(folder);
if(!reportOnly){OnProgress(T("Očitavam stanje pre testa…","Reading status before the test…"));var before=await Task.Run(()=>service.ReadTestStatus(target.Device,target.Serial,Path.Combine(folder,"before")));
// ConfirmedSheets of -1 marks the count as not yet confirmed. The record is saved before the state
// check so a refused test is still documented.
InfoPage.SetBefore(data,before);data.RequestedSheets=copies;data.ConfirmedSheets=-1;Files.Atomic(Path.Combine(folder,"info-page.json"),Json.Write(data));
if(!Parser.OperationalState(before.State))throw new InvalidOperationException(T("Štampa nije poslata. Štampač prijavljuje: ","Printing was not sent. Printer reports: ")+before.State);}
Files.Atomic(Path.Combine(folder,"info-page.json"),Json.Write(data));
// The same copies value is passed in both count positions. InfoPage.Draw renders each sheet from
// its number and the total.
var submission=await Task.Run(()=>PaperTests.Send(folder,q,target.Device.UsbPath,1,copies,copies,"INFO_PAGE",data.English,(g,n,total)=>InfoPage.Draw(g,data,n,total)));
// Any state other than DRIVER_ACCEPTED ends the run without confirmation or an after-read.
if(submission.State!="DRIVER_ACCEPTED"){if(!reportOnly){data.TestOutcome="SUBMISSION_UNCERTAIN";Files.Atomic(Path.Combine(folder,"info-page.json"),Json.Write(data));}Notice("Slanje nije potvrđeno. Proveri red štampe; nema automatskog ponavljanja.","Submission unconfirmed. Check the print queue; no automatic retry.",folder);return;}
// A negative result means the user did not confirm physical output.
int confirmed=PaperOutputDialog(q,copies,1,copies);
Files.Atomic(Path.Combine(folder,"physical-output.json"),Json.Write(new{requestedSheets=copies,confirmedSheets=confirmed,confirmedAtUtc=DateTime.UtcNow.ToString("o")}));
if(reportOnly){Notice(confirmed<0?"Windows je prihvatio test. Fizički izlazak listova nije potvrđen.":"Potvrđen izlazak listova: "+confirmed+" / "+copies,confirmed<0?"Windows accepted the test. Physical output was not confirmed.":"Confirmed sheet ejections: "+confirmed+" / "+copies,folder);return;}
data.ConfirmedSheets=confirmed;
if(confirmed<0)data.TestOutcome="OUTPUT_NOT_CONFIRMED";
else try{OnProgress(T("Očitavam stanje posle testa…","Reading status after the test…"));var after=await Task.Run(()=>service.ReadTestStatus(target.Device,target.Serial,Path.Combine(folder,"after")));InfoPage.SetAfter(data,after);}
catch(Exception ex){data.AfterTest=null;data.AfterError=ex.Message;data.TestOutcome="POST_READ_FAILED";Files.Atomic(Path.Combine(folder,"post-read-error.txt"),ex.ToString());}
Files.Atomic(Path.Combine(folder,"info-page.json"),Json.Write(data));completed=data;SaveInfoImage(data,Path.Combine(folder,"RM-test-pre-posle.png"));Notice(InfoPage.Outcome(data),InfoPage.Outcome(data),folder);});
// The result window opens after Work returns and is skipped if the main window is closing.
if(completed!=null&&!closing)BuildInfoWindow(target,completed,true).ShowDialog();
}
}
}
