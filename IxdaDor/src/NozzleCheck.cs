/*
 * Sends one fixed RAW command to one supported USB printer through its Windows print queue, behind
 * a chain of identity checks. Send unpacks the engine, runs a device list and a status read
 * through Read, and checks them against the earlier session record with ValidateIdentity.
 * CheckQueue then ties the chosen Windows queue to that USB device and requires its job list to be
 * empty. SubmitOnce writes an attempt marker before NozzleRaw drives the winspool calls. Each
 * stage leaves files in a timestamped folder, and RecordOperator later adds what the operator saw
 * on paper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IxdaDor {
 /// <summary>
 /// Uncertain marks a failure that came after the spooler may already have received the job, so it
 /// cannot be read as "nothing printed".
 /// </summary>
 internal sealed class NozzleSubmission { public uint JobId; public bool Accepted, Uncertain; public string Detail; }
 internal sealed class NozzleResult { public string Folder,Serial,Queue,Port;
   /// <summary>
   /// The default NOT_REPORTED is one of the values RecordOperator accepts.
   /// </summary>
   public Snapshot Before; public NozzleSubmission Submission; public string OperatorResult="NOT_REPORTED"; }
 internal static class DirectNozzle {
  internal const string PayloadHash="d2ffa9c059d8b87fd1c25c9fc3c0e0046f622f77d895a512d5cdbb933678e800";
  internal static byte[] Payload() {
   var p=Convert.FromBase64String("AAAAGwFARUpMIDEyODQuNApARUpMICAgICAKG0AbQBsoUggAAFJFTU9URTFOQwIAAAAbAAAAG0ANDBtAG0AbKFIIAABSRU1PVEUxSkUBAAAbAAAA");
   // Hashes the decoded bytes, turns BitConverter's dash-separated uppercase hex into lowercase
   // without dashes, and throws unless it equals PayloadHash. Each call decodes again, so each
   // caller gets its own array.
   using(var sha=SHA256.Create()) if(BitConverter.ToString(sha.ComputeHash(p)).Replace("-","").ToLowerInvariant()!=PayloadHash)throw new InvalidDataException("Nozzle payload changed.");
   return p;
  }
  /// <summary>
  /// A null or disallowed device fails. The device also needs the exact model strings, the USB
  /// printer interface class, and a device path whose prefix carries vid 04b8, pid 1143 and mi_01,
  /// compared case-insensitively.
  /// </summary>
  internal static bool Supported(DeviceInfo device){return device!=null&&device.Allowed&&device.Model=="L3150"&&device.RawModel=="L3150 Series"&&device.ClassName=="USBPRINT mi_01"&&Regex.IsMatch(device.UsbPath??"",@"^\\\\\?\\usb#vid_04b8&pid_1143&mi_01#",RegexOptions.IgnoreCase);}
  /// <summary>
  /// Refuses in demo mode and for demo records. It needs a non-blank serial and accepts only the
  /// three listed read or verified states.
  /// </summary>
  internal static bool CanOffer(SessionRecord record,bool demo){return !demo&&record!=null&&!record.Demo&&Supported(record.Device)&&!string.IsNullOrWhiteSpace(record.Serial)&&new[]{"READ_OK","VERIFIED","VERIFIED_AFTER_UNCERTAIN"}.Contains(record.State);}
  internal static void ValidateIdentity(SessionRecord prior,DeviceInfo fresh,Snapshot status){
   // The fresh listing must keep the prior USB path and interface index. The serial just read must
   // equal the stored one, and the state must pass Parser.OperationalState. Any difference makes
   // the user read the printer again.
   if(!CanOffer(prior,false)||!Supported(fresh)||prior.Device.UsbPath!=fresh.UsbPath||prior.Device.Index!=fresh.Index||status==null||status.Serial!=prior.Serial||!Parser.OperationalState(status.State))
    throw new InvalidDataException("USB identity changed or printer is not ready. Read the printer again.");
  }
  internal static bool BindingMatches(PrintQueueInfo expected,PrintQueueInfo actual,string path,string usb){
   // The live queue must equal the expected one on all four fields, be online, use this exact
   // driver and sit on a port named USB plus digits. Its registry device path must equal the USB
   // path, ignoring case. An empty USB path never matches.
   return expected!=null&&actual!=null&&QueueChoiceMemory.Same(expected,actual)&&!actual.WorkOffline&&actual.Driver=="EPSON L3150 Series"&&Regex.IsMatch(actual.Port??"","^USB[0-9]+$")&&!string.IsNullOrEmpty(usb)&&string.Equals(path,usb,StringComparison.OrdinalIgnoreCase);
  }
  static void CheckQueue(PrintQueueInfo queue,string usb){
   var queues=PrintServices.List().Where(q=>QueueChoiceMemory.Same(q,queue)).ToList();string path=null;
   // Reads the port's device path from the USB Monitor registry key. If the port name does not fit
   // or the key is absent, path stays null and BindingMatches fails.
   if(queue!=null&&Regex.IsMatch(queue.Port??"","^USB[0-9]+$"))using(var p=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Ports\"+queue.Port))if(p!=null)path=Convert.ToString(p.GetValue("Device Path"));
   // Exactly one installed queue may equal the chosen one; none or duplicates reject the queue.
   if(queues.Count!=1||!BindingMatches(queue,queues[0],path,usb))throw new InvalidDataException("Windows queue does not match the selected USB printer.");
   // Win32_PrintJob names begin with the queue name and a comma. Matching with the comma picks
   // jobs on this queue only, not on a queue whose name merely starts the same way. Any such job
   // aborts; the query waits at most 20 seconds.
   using(var search=new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob")){search.Options.Timeout=TimeSpan.FromSeconds(20);using(var jobs=search.Get())foreach(ManagementObject job in jobs)using(job)if(Convert.ToString(job["Name"]).StartsWith(queue.Name+",",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The selected printer has pending jobs. Wait until its queue is empty.");}
  }
  static ProcessResult Read(EngineBundle engine,string folder,string name,Action<string> progress,params string[] args){
   // Only --list and --status may come first, so this helper cannot run any other engine command.
   if(args[0]!="--list"&&args[0]!="--status")throw new InvalidOperationException("Read-only preflight required.");
   engine.Check(); var result=NativeRunner.Run(engine.Exe,args,Path.Combine(folder,"commands.log"),null,progress);
   // Saves output per step name, e.g. 02-status-stdout.txt, 02-status-stderr.txt and
   // 02-status-exit.txt.
   File.WriteAllText(Path.Combine(folder,name+"-stdout.txt"),result.Output,Encoding.UTF8);File.WriteAllText(Path.Combine(folder,name+"-stderr.txt"),result.Error,Encoding.UTF8);File.WriteAllText(Path.Combine(folder,name+"-exit.txt"),result.ExitCode.ToString());
   string trace=Path.Combine(Path.GetDirectoryName(engine.Exe),"ewr_trace.log");if(File.Exists(trace))File.Copy(trace,Path.Combine(folder,name+"-trace.log"),true);
   // A nonzero exit code or any stderr text stops the sequence before anything is sent.
   if(result.ExitCode!=0||!string.IsNullOrWhiteSpace(result.Error))throw new IOException("Printer did not complete the status check. No nozzle test was sent.");return result;
  }
  internal static NozzleSubmission SubmitOnce(string folder,string serial,PrintQueueInfo queue,Func<NozzleSubmission> submit){
   // CreateNew throws if attempt.json already exists, which limits each folder to one submission.
   // Flush(true) pushes the marker to disk before submit runs, so an attempt stays recorded even
   // if the send never returns.
   using(var write=new FileStream(Path.Combine(folder,"attempt.json"),FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] data=Encoding.UTF8.GetBytes(Json.Write(new{action="ONE_NOZZLE_CHECK",serial,queue=queue.Name,port=queue.Port,payload=PayloadHash,at=DateTime.UtcNow.ToString("o")}));write.Write(data,0,data.Length);write.Flush(true);}
   // Exceptions from submit become Uncertain results instead of propagating, so submission.json is
   // always written.
   NozzleSubmission accepted;try{accepted=submit();}catch(Exception ex){accepted=new NozzleSubmission{Uncertain=true,Detail=ex.Message};}
   Files.Atomic(Path.Combine(folder,"submission.json"),Json.Write(accepted));return accepted;
  }
  internal static NozzleResult Send(Service service,SessionRecord record,PrintQueueInfo queue,bool confirmed,Action<string> progress){
   // Needs explicit confirmation, a non-demo service and a record that CanOffer accepts.
   if(!HardwareValidated||!confirmed||service.Demo||!CanOffer(record,false))throw new InvalidOperationException("A validated operation, supported real printer and explicit confirmation are required.");
   // The lease is held across the whole sequence. Each run gets its own folder under
   // nozzle-checks, which SubmitOnce's attempt marker relies on.
   using(var lease=new DeviceLease()){string folder=Path.Combine(service.DataRoot,"nozzle-checks",Files.Stamp());Directory.CreateDirectory(folder);
    // Keeps only supported devices that match the recorded USB path and interface index.
    try{var engine=service.Engine.Extract(Path.Combine(folder,"engine"));progress("Proveravam identitet štampača / Checking printer identity");var list=Read(engine,folder,"01-list",progress,"--list","--no-update");var found=Parser.Devices(list.Output,engine.Catalog).Where(d=>Supported(d)&&d.UsbPath==record.Device.UsbPath&&d.Index==record.Device.Index).ToList();
     if(found.Count!=1)throw new InvalidDataException("The selected USB printer is no longer present or its interface changed.");var device=found[0];
     // Order matters: the status read feeds the identity check, which needs the confirmed device's
     // USB path. CheckQueue then ties the queue to that same path.
     var status=Read(engine,folder,"02-status",progress,"--status","--interface",device.Index.ToString(),"--model",device.Model,"--no-update");var snapshot=Parser.Snapshot(status.Output,device,engine.Catalog.Models[device.Model]);ValidateIdentity(record,device,snapshot);CheckQueue(queue,device.UsbPath);
     // preflight.json stores the pre-send snapshot before any bytes reach the spooler.
     var result=new NozzleResult{Folder=folder,Serial=snapshot.Serial,Queue=queue.Name,Port=queue.Port,Before=snapshot};Files.Atomic(Path.Combine(folder,"preflight.json"),Json.Write(result));
     // result.json is written again once the submission outcome is known.
     progress("Šaljem jedan test dizni / Sending one nozzle check");byte[] payload=Payload();result.Submission=SubmitOnce(folder,result.Serial,queue,()=>NozzleRaw.Send(queue.Name,payload));Files.Atomic(Path.Combine(folder,"result.json"),Json.Write(result));return result;
    }catch(Exception ex){Files.Atomic(Path.Combine(folder,"error.txt"),ex.ToString());throw;}
   }
  }
  internal static void RecordOperator(NozzleResult result,string outcome){
   // Accepts only these five outcomes, then overwrites result.json in the run's folder.
   if(!new[]{"PATTERN_PRINTED_SHEET_EJECTED","SHEET_NOT_EJECTED","BLANK_OR_WRONG","NO_PAPER","NOT_REPORTED"}.Contains(outcome))throw new ArgumentException("Unknown print outcome.");
   result.OperatorResult=outcome;Files.Atomic(Path.Combine(result.Folder,"result.json"),Json.Write(result));
  }
  internal static readonly bool HardwareValidated=true;
 }

 internal static class NozzleRaw {
  /// <summary>
  /// Field order follows the spooler's level-1 document info: document name, output file, datatype.
  /// It is marshalled as Unicode.
  /// </summary>
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] class Doc{public string Name,Output,Type;}
  [DllImport("winspool.drv",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool OpenPrinter(string n,out IntPtr h,IntPtr defaults);
  [DllImport("winspool.drv",SetLastError=true)] static extern bool ClosePrinter(IntPtr h);
  [DllImport("winspool.drv",CharSet=CharSet.Unicode,SetLastError=true)] static extern uint StartDocPrinter(IntPtr h,uint level,[In] Doc info);
  [DllImport("winspool.drv",SetLastError=true)] static extern bool EndDocPrinter(IntPtr h);
  [DllImport("winspool.drv",SetLastError=true)] static extern bool WritePrinter(IntPtr h,byte[] b,int count,out int written);
  [DllImport("winspool.drv",SetLastError=true)] static extern bool AbortPrinter(IntPtr h);
  internal static NozzleSubmission Send(string queue,byte[] bytes){
   // Compares byte for byte with Payload(), which also checks the hash again.
   if(!bytes.SequenceEqual(DirectNozzle.Payload()))throw new InvalidDataException("Only the validated nozzle command is allowed.");
   // An OpenPrinter failure throws from here; SubmitOnce turns it into an Uncertain result.
   IntPtr h;if(!OpenPrinter(queue,out h,IntPtr.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());
   // inDoc tells the catch block whether to call AbortPrinter. started stays true once a job
   // exists, marking any later failure uncertain.
   var result=new NozzleSubmission();bool inDoc=false,started=false;
   try{
    result.JobId=StartDocPrinter(h,1,new Doc{Name="RM - jedan test dizni / one nozzle check",Type="RAW"});
    if(result.JobId==0)throw new Win32Exception(Marshal.GetLastWin32Error());inDoc=true;started=true;
    // A short write counts as a failure, and the job is then aborted.
    int written;if(!WritePrinter(h,bytes,bytes.Length,out written)||written!=bytes.Length)throw new IOException("Incomplete RAW submission. Do not retry automatically.");
    // inDoc is cleared only after EndDocPrinter succeeds, so a failed end still aborts the job.
    // Accepted means the spooler took the job, not that paper printed.
    if(!EndDocPrinter(h))throw new Win32Exception(Marshal.GetLastWin32Error());inDoc=false;result.Accepted=true;
    result.Detail="Windows accepted the request; inspect the physical printout.";
   }catch(Exception ex){result.Uncertain=started;result.Detail=ex.Message;if(inDoc)AbortPrinter(h);}
   finally{ClosePrinter(h);}return result;
  }
 }
 public sealed class PaperSubmission { public string State, Detail, Document; public int FirstSheet, Requested, Rendered; }
}
