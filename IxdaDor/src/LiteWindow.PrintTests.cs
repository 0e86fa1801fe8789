/*
 * Holds the window's model-catalog browser, Windows print-queue picker, nozzle check and
 * paper-feed tests. UpdateAsync, ChoosePrintQueueAsync and NozzleAsync check gate.Busy first and
 * pass their work to Work with a Serbian and an English status text. Catalog loading, printer
 * listing and sending run on Task.Run, while dialogs and confirmations stay on the calling thread.
 * When a submission is not accepted or its outcome is uncertain, the flow stops with a notice and
 * does not send again. Paper tests log the request, each operator report and the final result as
 * JSON in a timestamped folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxdaDor {
 public sealed partial class LiteWindow:Window{
  /// <summary>
  /// Does nothing while gate reports busy, so a second load cannot start during another operation.
  /// </summary>
  async void UpdateAsync(){if(!gate.Busy){await Work("Učitavam lokalnu bazu modela…","Loading local model database…",ModelsAsync);}}

  async Task ModelsAsync(){
   Catalog catalog;
   if(demo)catalog=Fixtures.Catalog();
   else{
    // Outside demo mode the archive must already be on disk; a missing file throws instead of
    // triggering a download.
    if(!File.Exists(service.Engine.Archive))throw new InvalidOperationException(T("Prvo učitajte EWR ZIP; ova pretraga ne preuzima datoteke.","Import the EWR ZIP first; this search does not download files."));
    catalog=await Task.Run(()=>LoadCatalog());
   }
   var w=Dialog(T("Modeli u bazi","Database models"),760,620);var p=new DockPanel{Margin=new Thickness(20)};
   var n=CenterText(T("Baza nije spisak hardverski testiranih modela. Profil omogućava proveru; reset zavisi od tačnog USB uređaja, stanja i plana upisa.","The database is not a list of hardware-tested models. A profile allows checks; resetting depends on the exact USB device, state and write plan."),14);DockPanel.SetDock(n,Dock.Top);p.Children.Add(n);
   var q=new TextBox{MinHeight=32,Margin=new Thickness(0,0,0,10)};AutomationProperties.SetAutomationId(q,"RmModelSearch");DockPanel.SetDock(q,Dock.Top);p.Children.Add(q);
   var count=new TextBlock{Margin=new Thickness(0,0,0,10)};DockPanel.SetDock(count,Dock.Top);p.Children.Add(count);
   var list=new ListBox{HorizontalContentAlignment=HorizontalAlignment.Stretch};p.Children.Add(list);
   // Matches a case-insensitive substring of the name or of any alias, so an empty query lists
   // every model. Items are plain "Name — Support" strings, so the list holds text rather than
   // model objects.
   Action filter=()=>{if(catalog==null||list==null||count==null)return;string query=q.Text.Trim();var matches=catalog.Models.Values.Where(m=>m.Name.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0||m.Aliases.Any(a=>a.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0)).OrderBy(m=>m.Name).ToList();count.Text=MatchSummary(matches.Count);list.ItemsSource=matches.Select(m=>m.Name+" — "+m.Support).ToArray();};
   q.TextChanged+=(s,e)=>filter();
   // Fills the list before the user types anything.
   filter();
   w.Content=p;w.ShowDialog();
  }


  async void ChoosePrintQueueAsync(){
   if(gate.Busy)return;if(demo){Message(T("DEMO — nema pristupa Windows štampačima.","DEMO — no Windows printer access."));return;}
   await Work("Izbor Windows reda za štampu…","Choosing a Windows print queue…",PickPrintQueueAsync);
  }
  async Task PickPrintQueueAsync(){
   // A null selection reports "unchanged" and passes a null detail to Notice.
   List<PrintQueueInfo> queues=await Task.Run(()=>PrintServices.List());var selected=PickQueue(queues,true);Notice(selected==null?"Izbor nije promenjen.":"Windows red je zapamćen za ovaj USB štampač tokom rada programa.",selected==null?"Selection unchanged.":"The Windows queue is remembered for this USB printer in this app session.",selected?.Display);
  }

  /// <summary>
  /// The check is offered only when DirectNozzle reports hardware validation and CanOffer accepts
  /// the current record and demo flag; otherwise the call does nothing.
  /// </summary>
  async void NozzleAsync(){if(!gate.Busy&&DirectNozzle.HardwareValidated&&DirectNozzle.CanOffer(record,demo))await Work("Pripremam test dizni…","Preparing nozzle check…",NozzleCoreAsync);}
  async Task NozzleCoreAsync(){
   // Cancelling the queue choice returns without any notice.
   List<PrintQueueInfo> queues=await Task.Run(()=>PrintServices.List());var selected=PickQueue(queues,false);if(selected==null)return;
   if(!Confirm(T("Odštampati JEDAN test dizni? Ubacite jedan običan A4 list.","Print ONE nozzle check? Load one sheet of plain A4 paper.")+"\n\n"+record.Model+" · "+record.Serial+"\n"+selected.Display+"\n\n"+T("Test se pokreće iz RM. Proverite da li su sve linije na otisku potpune.","The test runs from RM. Check whether all printed lines are complete."))){Notice("Test dizni je otkazan pre slanja.","Nozzle check cancelled before submission.",null);return;}
   var result=await Task.Run(()=>DirectNozzle.Send(service,record,selected,true,OnProgress));
   // A rejected or uncertain submission ends here, so no operator outcome is recorded for it.
   if(!result.Submission.Accepted||result.Submission.Uncertain){
    Notice("Ishod testa dizni nije potvrđen. Proverite štampač i zapis; zahtev nije ponovljen.","Nozzle-check outcome is unconfirmed. Check the printer and log; the request was not repeated.",result.Submission.Detail+"\n"+result.Folder);
    return;
   }
   Notice("Jedan test dizni je poslat. Proverite otisak.","One nozzle check was sent. Inspect the printout.",selected.Display);
   // Only the outcome "PATTERN_PRINTED_SHEET_EJECTED" produces the confirmed message; any other
   // value is reported as unconfirmed.
   var outcome=NozzleOutcome(result);DirectNozzle.RecordOperator(result,outcome);
   Notice(outcome=="PATTERN_PRINTED_SHEET_EJECTED"?"Potvrdili ste otisak i potpuno izbačen list. Pregledajte linije pre odluke o čišćenju.":"Test je poslat; završen otisak i izbačen list nisu potvrđeni. Proverite papir i štampač.",outcome=="PATTERN_PRINTED_SHEET_EJECTED"?"You confirmed the printout and fully ejected sheet. Inspect the lines before deciding on cleaning.":"Test sent; printout and sheet ejection have not been confirmed. Check the paper and printer.",result.Folder);
  }


  async Task PaperAsync(string mode,bool step,int count){
   var queues=await Task.Run(()=>PrintServices.ListAll());var q=PickQueue(queues,false);if(q==null)return;
   if(!Confirm(T("Pripremite običan A4 papir. Poslati ","Load plain A4 paper. Send ")+count+T(" listova na:"," sheets to:")+"\n"+q.Display+"\n"+(mode=="BLANK"?T("Prazni listovi — bez oznaka","Blank sheets — no marks"):T("RM probna strana","RM test page"))+"\n"+(step?T("Potvrda posle svakog lista.","Confirmation after each sheet."):T("Svi listovi u jednom poslu.","All sheets in one job.")))) return;
   // Each run gets its own timestamped folder, which holds request, operator and result files.
   var folder=Path.Combine(service.DataRoot,"paper-tests",Files.Stamp());Directory.CreateDirectory(folder);
   // usb stays null when there is no record or no device.
   var usb=record?.Device==null?null:record.Device.UsbPath;
   Files.Atomic(Path.Combine(folder,"request.json"),Json.Write(new{queue=q,copies=count,mode,step,serial=record?.Serial,usb,requestedUtc=DateTime.UtcNow.ToString("o")}));
   // If count is zero or less, the loop never runs and result.json records NOT_REPORTED with zero
   // copies.
   int finished=0,output=0,first=1;string state="NOT_REPORTED";
   try{
   // With step false and count 3, one job of 3 sheets is sent and the loop exits after one pass.
   // With step true, first goes 1, 2, 3 and each pass sends one sheet.
   while(first<=count){
    int num=step?1:count-first+1;OnProgress(T("Šaljem list ","Sending sheet ")+first+" / "+count);
    var r=await Task.Run(()=>PaperTests.Send(folder,q,usb,first,num,count,mode,english));
    // Any state other than DRIVER_ACCEPTED stops the loop as OUTCOME_UNCERTAIN, with no resend.
    if(r.State!="DRIVER_ACCEPTED"){state="OUTCOME_UNCERTAIN";Message(T("Ishod slanja nije potvrđen. Proverite red i štampač. Zahtev se neće ponoviti.","Submission outcome is uncertain. Check the queue and printer. No retry will be made."));break;}
    finished+=num;
    // A negative result means the operator gave no count, which is recorded as NOT_REPORTED.
    int printed=PaperOutputDialog(q,step?1:count,first,count);
    if(printed<0){state="NOT_REPORTED";break;}
    output+=printed;
    Files.Atomic(Path.Combine(folder,"operator-"+first+".json"),Json.Write(new{first,copies=num,printed,source="OPERATOR",processedUtc=DateTime.UtcNow.ToString("o")}));
    // Fewer sheets out than sent stops further sending as INCOMPLETE_OUTPUT.
    if(printed<num){state="INCOMPLETE_OUTPUT";break;}
    // With step true and count 3, output 1 after the first sheet gives IN_PROGRESS; output 3 after
    // the third gives OPERATOR_CONFIRMED_ALL.
    state=output==count?"OPERATOR_CONFIRMED_ALL":"IN_PROGRESS";
    if(!step)break;
    first++;
   }}catch(Exception e){state="STOPPED_ERROR";Files.Atomic(Path.Combine(folder,"error.txt"),e.ToString());Message(e.Message);}
   finally{Files.Atomic(Path.Combine(folder,"result.json"),Json.Write(new{state,copies=count,driverAcceptedCopies=finished,operatorConfirmedCopies=output,processedUtc=DateTime.UtcNow.ToString("o")}));}
   // result.json is written in the finally block, so state and both counters are saved even after
   // an exception, before this summary is shown.
   Notice(T("Test: ","Test: ")+output+" / "+count+T(" izlazaka potvrđeno. "," ejections confirmed. ")+state,"Test: "+output+" / "+count+" ejections confirmed. "+state,folder);
  }
 }
}
