using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Controls;

namespace IxdaDor {
public static class NativeRunner{
 public static string Quote(string value){ if(value==null||value.Any(c=>c<32))throw new ArgumentException("Neispravan argument procesa."); var b=new StringBuilder(); b.Append('"'); int slashes=0; foreach(char c in value){ if(c=='\\'){slashes++;continue;} if(c=='"'){b.Append('\\',slashes*2+1);b.Append('"');slashes=0;continue;} b.Append('\\',slashes);slashes=0;b.Append(c);} b.Append('\\',slashes*2); b.Append('"'); return b.ToString(); }

 public static ProcessResult Run(string executable,string[] args,string log,PromptGate gate,Action<string> notify){
  if(!args.Contains("--no-update"))throw new InvalidOperationException("Mrežne izmene baze nisu dozvoljene.");
  bool readOnly=args.Contains("--list")||args.Contains("--status")||args.Contains("--dry-run");
  if(!readOnly&&gate==null)throw new InvalidOperationException("Upis nema kontrolu potvrde.");
  if(readOnly&&gate!=null)throw new InvalidOperationException("Očitavanje ne sme imati potvrdu upisa.");
  if(args.Any(a=>a=="--dump"||a=="--usb-soft-reset"||a=="--yes"||a=="--force"))throw new InvalidOperationException("Nedozvoljen režim.");
  var psi=new ProcessStartInfo(executable,string.Join(" ",args.Select(Quote))){WorkingDirectory=Path.GetDirectoryName(executable),UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true};
  var result=new ProcessResult();var output=new StringBuilder();var error=new StringBuilder();
  File.AppendAllText(log,"\r\nRM COMMAND: ewr "+psi.Arguments+"\r\n",Encoding.UTF8);
  using(var p=new Process{StartInfo=psi}){
  if(!p.Start())throw new IOException("EWR nije pokrenut.");
  if(readOnly)p.StandardInput.Close();
  char[] outputBuffer=new char[2048],errorBuffer=new char[2048];Task<int> outputTask=p.StandardOutput.ReadAsync(outputBuffer,0,outputBuffer.Length),errorTask=p.StandardError.ReadAsync(errorBuffer,0,errorBuffer.Length);
  var timer=Stopwatch.StartNew();var announced=0L;
  try{while(!p.HasExited||outputTask!=null||errorTask!=null){bool work=false;
   if(outputTask!=null&&outputTask.IsCompleted){int n=outputTask.Result;if(n==0){outputTask=null;}else{var s=new string(outputBuffer,0,n);output.Append(s);File.AppendAllText(log,s,Encoding.UTF8);outputTask=p.StandardOutput.ReadAsync(outputBuffer,0,outputBuffer.Length);work=true;}}
   if(errorTask!=null&&errorTask.IsCompleted){int n=errorTask.Result;if(n==0){errorTask=null;}else{var s=new string(errorBuffer,0,n);error.Append(s);File.AppendAllText(log,s,Encoding.UTF8);errorTask=p.StandardError.ReadAsync(errorBuffer,0,errorBuffer.Length);work=true;}}
   if(work&&gate!=null&&!p.HasExited){string answer=gate.Decide(output.ToString(),error.ToString());if(answer!=null){File.AppendAllText(log,"\r\nRM GATE: "+(gate.Authorized?"GUI_CONSENT_CONSUMED; SERIAL_RECHECKED":(gate.MenuChosen&&!gate.Closed?"WASTE_ONLY_MENU":"DECLINED: "+gate.Refusal))+"\r\n",Encoding.UTF8);p.StandardInput.Write(answer);p.StandardInput.Flush();if(gate.Closed)p.StandardInput.Close();}}
   if(timer.ElapsedMilliseconds>180000&&(gate==null||!gate.Authorized)){if(!p.HasExited){p.StandardInput.Close();p.Kill();p.WaitForExit();}throw new TimeoutException("Očitavanje ili priprema traju predugo. Potvrda upisa nije poslata.");}if(gate!=null&&gate.Authorized&&timer.ElapsedMilliseconds-announced>30000){announced=timer.ElapsedMilliseconds;notify("EWR radi posle potvrde upisa. Ne prekidaj kabl ili napajanje; nema automatskog ponavljanja.");}Thread.Sleep(25);}
  p.WaitForExit();result.ExitCode=p.ExitCode;}catch{if(!p.HasExited&&(gate==null||!gate.Authorized)){try{p.StandardInput.Close();p.Kill();}catch{}}throw;}
  }
  result.Output=output.ToString();result.Error=error.ToString();result.WriteAuthorized=gate!=null&&gate.Authorized;result.Refusal=gate==null?"":gate.Refusal;
  if(!Regex.IsMatch(result.Output,@"\bVersion 1\.4\.1\b")&&!args.Contains("--list"))throw new InvalidDataException("Neočekivana verzija izvršnog alata.");
  return result;
 }
}

public sealed class EngineBundle{public string Sdk;public string Exe;public string Database;public string ExeHash;public string DbHash;public Catalog Catalog;
 public void Check(){ if(Sdk==null||Files.Hash(Sdk)!=EngineManager.SdkHash||Files.Hash(Exe)!=ExeHash||Files.Hash(Database)!=DbHash||Directory.Exists(Path.Combine(Path.GetDirectoryName(Exe),"models"))) throw new InvalidDataException("Izvršni alat ili baza su izmenjeni."); }
}
public sealed class EngineManager{
 public const string Version="1.4.1";
 public const string SdkHash="93ec16c40c973905fcf21b3a622616746a57020721e056daca0935b9f47a7104";
 public const string ArchiveName="EWR-v1.4.1-win.zip";
 public const string ArchiveHash="f4112e2b20c595b7d489b22d4872a762427dd09dcba748bf1a8321d40db934aa";
 public const string DownloadUrl="https://releases.example/ewr/v1.4.1/EWR-v1.4.1-win.zip";
 private readonly string root,cache;private readonly Action<string> notify;
 public string Archive{get{return Path.Combine(cache,ArchiveName);}}
 public EngineManager(string packageRoot,string data,Action<string> progress){root=packageRoot;cache=Path.Combine(data,"cache");notify=progress;Directory.CreateDirectory(cache);}
 public void Import(string path){if(Files.Hash(path)!=ArchiveHash)throw new InvalidDataException("SHA-256 arhive se ne poklapa. Ne koristi taj fajl i ne isključuj antivirus.");if(!string.Equals(Path.GetFullPath(path),Path.GetFullPath(Archive),StringComparison.OrdinalIgnoreCase))File.Copy(path,Archive,true);}
 public void Ensure(){
  if(!File.Exists(Archive)){var bundled=new List<string>{Path.Combine(root,"alat",ArchiveName)};var sibling=Directory.GetParent(root);if(sibling!=null){bundled.Add(Path.Combine(sibling.FullName,"IXDADOR-L5290-v1.0","alat",ArchiveName));bundled.Add(Path.Combine(sibling.FullName,"IXDADOR-L5290-v1.0","IXDADOR-L5290-v1.0","alat",ArchiveName));}foreach(var item in bundled)if(File.Exists(item)&&Files.Hash(item)==ArchiveHash){File.Copy(item,Archive);break;}}
  if(!File.Exists(Archive)){
   notify("Prvo preuzimanje EWR 1.4.1 sa izvornog projekta. Štampač se još ne menja.");string temp=Archive+".part";ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   try{var req=(HttpWebRequest)WebRequest.Create(DownloadUrl);req.Timeout=120000;req.ReadWriteTimeout=120000;req.UserAgent="IxdaDor-Reset/1.0.0";using(var response=(HttpWebResponse)req.GetResponse())using(var input=response.GetResponseStream())using(var output=File.Create(temp)){var buffer=new byte[65536];int n;long total=0;while((n=input.Read(buffer,0,buffer.Length))!=0){total+=n;if(total>67108864)throw new InvalidDataException("Prevelika arhiva izvršnog alata.");output.Write(buffer,0,n);}}if(Files.Hash(temp)!=ArchiveHash)throw new InvalidDataException("Preuzeti EWR nema očekivani SHA-256. Ništa nije pokrenuto.");File.Move(temp,Archive);}
   catch(Exception ex){if(File.Exists(temp))File.Delete(temp);throw new IOException("EWR nije pripremljen. Možeš učitati već preuzeti EWR-v1.4.1-win.zip iz ranijeg L5290 paketa. Detalj: "+ex.Message,ex);} }
  if(Files.Hash(Archive)!=ArchiveHash)throw new InvalidDataException("Arhiva EWR u kešu je izmenjena. Učitaj ispravno izdanje 1.4.1; nema automatskog prelaska na drugo.");
 }
 public EngineBundle Extract(string folder){Ensure();Directory.CreateDirectory(folder);var b=new EngineBundle{Sdk=Path.Combine(folder,"ewrc.dll"),Exe=Path.Combine(folder,"RM-Ewr-Bridge.exe"),Database=Path.Combine(folder,"database.json")};using(var z=ZipFile.OpenRead(Archive))ExtractOne(z,"database.json",b.Database);ExtractResource("RM.Portable.Bridge.exe",b.Exe);ExtractResource("RM.Portable.ewrc.dll",b.Sdk);b.ExeHash=Files.Hash(b.Exe);b.DbHash=Files.Hash(b.Database);b.Catalog=Catalog.Parse(File.ReadAllText(b.Database,Encoding.UTF8));b.Check();return b;}
 private static void ExtractResource(string name,string destination){using(var input=typeof(EngineManager).Assembly.GetManifestResourceStream(name)){if(input==null)throw new InvalidDataException("Missing embedded engine component: "+name);using(var output=File.Create(destination))input.CopyTo(output);}}
 private static void ExtractOne(ZipArchive zip,string name,string destination){var entries=zip.Entries.Where(e=>e.Name.Equals(name,StringComparison.OrdinalIgnoreCase)).ToList();if(entries.Count!=1||entries[0].Length<=0||entries[0].Length>64*1024*1024)throw new InvalidDataException("Neočekivana struktura EWR arhive: "+name);using(var s=entries[0].Open())using(var o=File.Create(destination))s.CopyTo(o);}
 public Catalog LoadCatalog(){Ensure();using(var zip=ZipFile.OpenRead(Archive)){var entries=zip.Entries.Where(e=>e.Name.Equals("database.json",StringComparison.OrdinalIgnoreCase)).ToList();if(entries.Count!=1||entries[0].Length>64*1024*1024)throw new InvalidDataException("Baza u arhivi nije jedinstvena.");using(var sr=new StreamReader(entries[0].Open(),Encoding.UTF8))return Catalog.Parse(sr.ReadToEnd());}}
}

public sealed class SessionRecord{
 public string Id{get;set;} public string CreatedUtc{get;set;} public string UpdatedUtc{get;set;} public string Folder{get;set;}
 public string State{get;set;} public string Note{get;set;} public string Serial{get;set;} public string Model{get;set;}
 public string JobReference{get;set;} public DeviceInfo Device{get;set;} public Snapshot Before{get;set;} public Snapshot After{get;set;} public string EngineHash{get;set;} public string DatabaseHash{get;set;} public bool PhysicalServiceConfirmed{get;set;} public bool WarningAcknowledged{get;set;} public string PaymentTokenId{get;set;} public string PaymentOrderId{get;set;} public bool RestartConfirmedByOperator{get;set;} public bool Demo{get;set;}
 public string ConsentUtc{get;set;} public string ConfirmedSerial{get;set;} public bool WriteAuthorized{get;set;} public Dictionary<string,int> Expected{get;set;}
 public string LocalTime{get{DateTime t; return DateTime.TryParse(CreatedUtc,null,DateTimeStyles.RoundtripKind,out t)?t.ToLocalTime().ToString("dd.MM.yyyy. HH:mm:ss"):CreatedUtc;}}
 public string StateLabel{get{return I18n.M(Labels.State(State));}}
 public SessionRecord(){Id="";CreatedUtc="";UpdatedUtc="";Folder="";State="";Note="";Serial="";Model="";JobReference="";EngineHash="";DatabaseHash="";ConsentUtc="";ConfirmedSerial="";Expected=new Dictionary<string,int>();}
}

public static class Labels{public static string State(string state){switch(state){case "READ_OK":return "Očitano — bez upisa";case "BLOCKED":return "Reset zaključan";case "RESET_STARTED":return "Postupak prekinut ili još nije zaključen";case "AWAITING_RESTART":return "Upis proveren — čeka restart";case "RESET_UNCONFIRMED":return "Ishod upisa nije potvrđen";case "VERIFIED":return "Brojači potvrđeni posle restarta";case "VERIFIED_AFTER_UNCERTAIN":return "Brojači potvrđeni; raniji tok je bio neuredan";case "COUNTERS_MATCH_ERROR_STATE":return "Brojači odgovaraju; proveri stanje štampača";case "VERIFY_FAILED":return "Provera posle restarta nije prošla";default:return state;}} public static bool CanVerify(string s){return s=="AWAITING_RESTART"||s=="RESET_STARTED"||s=="RESET_UNCONFIRMED"||s=="VERIFY_FAILED"||s=="COUNTERS_MATCH_ERROR_STATE";}}

public sealed class DeviceLease:IDisposable{private Mutex mutex;private bool held;public DeviceLease(){mutex=new Mutex(false,"Local\\IxdaDor-All-Devices-Service");try{held=mutex.WaitOne(0);}catch(AbandonedMutexException){held=true;}if(!held){mutex.Dispose();throw new InvalidOperationException("Drugi IxdaDor postupak već radi.");}if(System.Diagnostics.Process.GetProcessesByName("ewr").Length>0){Dispose();throw new InvalidOperationException("EWR je već pokrenut. Sačekaj da se taj postupak završi. Nema paralelnog pristupa.");}}
 public void Dispose(){if(held){mutex.ReleaseMutex();held=false;}if(mutex!=null){mutex.Dispose();mutex=null;}}
}
}
