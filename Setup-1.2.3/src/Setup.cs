/*
 * Installs and later removes an application payload embedded in the running executable, under a
 * per-user root folder. Main parses the arguments, takes a session mutex and routes to Install or
 * Remove. Install extracts the hash-checked zip into a staging folder, then moves it into a
 * version subfolder or compares it with the one already there. It then copies itself in as
 * Uninstall.exe, adds Desktop and Start-menu shortcuts and writes an uninstall registry key. Each
 * created file and shortcut is recorded with its SHA-256 in a JSON receipt, and Remove deletes
 * only entries that still match that receipt.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.Diagnostics; using System.Drawing; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using Microsoft.CSharp.RuntimeBinder; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Web.Script.Serialization; using System.Windows.Forms; using Microsoft.Win32; using Microsoft.Win32.SafeHandles;
internal partial class Setup {
 const string Product="RM Reset Lite";
 const string Version="1.2.3-RC1";
 static readonly JavaScriptSerializer J=new JavaScriptSerializer();
 /// <summary>
 /// root is the install base and must be set in Main before any path property is read; qa moves
 /// shortcut folders and the registry key into a test layout, and en makes T return English.
 /// </summary>
 static string root; static bool qa, en;
 [DllImport("kernel32",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFile(string p,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 [DllImport("kernel32",SetLastError=true)] static extern bool GetFileInformationByHandleEx(SafeFileHandle h,int info,out TagInfo data,uint length);
 [StructLayout(LayoutKind.Sequential)] struct TagInfo{public uint Attributes,Tag;}
 static string AppDir{get{return Path.Combine(root,Version);}}
 static string Exe{get{return Path.Combine(AppDir,"RM-Reset-Lite.exe");}}
 static string DefaultRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelriRia","RMResetLiteSDK");}}
 /// <summary>
 /// In QA mode shortcuts go to folders under root, so tests never write to the real desktop or
 /// Start menu.
 /// </summary>
 static string Desktop{get{return qa?Path.Combine(root,"OneDrive","Desktop"):Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);}}
 static string Programs{get{return qa?Path.Combine(root,"qa-menu"):Environment.GetFolderPath(Environment.SpecialFolder.Programs);}}
 /// <summary>
 /// The QA key embeds the first 16 hex characters of the SHA-256 of root, so each test root gets
 /// its own registry key.
 /// </summary>
 static string Reg{get{return qa?@"Software\BelriRia\InstallerQA\SDK-"+HashText(root).Substring(0,16):@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RMResetLiteSDK";}}
 static string T(string sr,string english){return en?english:sr;}
 /// <summary>
 /// Hashes from the stream's current position to its end and returns 64 lowercase hex characters
 /// with no separators; a caller that reads the stream again must rewind it first.
 /// </summary>
 static string Hash(Stream s){using(var a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
 static string HashFile(string p){using(var s=File.OpenRead(p))return Hash(s);}
 static string HashText(string s){using(var m=new MemoryStream(Encoding.UTF8.GetBytes(s)))return Hash(m);}
 /// <summary>
 /// The mask clears bits 12 to 15 before comparing, so tag values that differ only in those bits
 /// are all accepted.
 /// </summary>
 static bool CloudTag(uint tag){return (tag&0xFFFF0FFF)==0x9000001A;}
 /// <summary>
 /// A path without the reparse attribute passes at once; otherwise the path is opened with the
 /// given flags and its reparse tag is read, and only tags accepted by CloudTag pass. A failed open
 /// or query throws Win32Exception with the last error.
 /// </summary>
 static bool SafeReparse(string p){
  if((File.GetAttributes(p)&FileAttributes.ReparsePoint)==0)return true;
  using(SafeFileHandle h=CreateFile(p,0,7,IntPtr.Zero,3,0x02200000,IntPtr.Zero)){TagInfo info;if(h.IsInvalid||!GetFileInformationByHandleEx(h,9,out info,8))throw new Win32Exception(Marshal.GetLastWin32Error());return CloudTag(info.Tag);}
 }
 static void NoLinks(string p){
  // Checks the full path and every existing ancestor up to the drive root, so a redirected parent
  // anywhere above the target fails; levels that do not exist yet are skipped.
  for(DirectoryInfo d=new DirectoryInfo(Path.GetFullPath(p));d!=null;d=d.Parent)
   if(d.Exists&&!SafeReparse(d.FullName))throw new IOException("Redirected path: "+d.FullName);
 }
 /// <summary>
 /// Turns a forward-slash relative name into a full path under dir. It rejects empty names,
 /// backslashes, colons, a leading slash, empty, "." or ".." segments, and segments ending in a dot
 /// or space. It also rejects device names before the first dot, e.g. "a/nul.txt". The result must
 /// start with dir plus a backslash, and its parent chain and the file itself are checked for
 /// reparse points.
 /// </summary>
 static string Safe(string dir,string name){
  if(string.IsNullOrEmpty(name)||name.Contains('\\')||name.Contains(':')||name.StartsWith("/")||name.Split('/').Any(x=>x=="."||x==".."||x==""||x.EndsWith(".")||x.EndsWith(" ")||Regex.IsMatch(x.Split('.')[0],"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$",RegexOptions.IgnoreCase)))throw new InvalidDataException("Invalid package path");string full=Path.GetFullPath(Path.Combine(dir,name.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(Path.GetFullPath(dir).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Outside package");NoLinks(Path.GetDirectoryName(full));if(File.Exists(full)&&!SafeReparse(full))throw new IOException("File is a reparse point");return full;
 }
 /// <summary>
 /// Files keys are root-relative, e.g. "1.2.3-RC1/RM-Reset-Lite.exe", and map case-insensitively to
 /// lowercase SHA-256 hex; Links records each shortcut this setup wrote.
 /// </summary>
 public class Receipt{public string ProductId="RMResetLiteSDK";public Dictionary<string,string> Files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);public List<LinkRecord> Links=new List<LinkRecord>();}
 public class LinkRecord{public string Path,Target,Args;}
 /// <summary>
 /// A missing receipt yields an empty one so a first install can proceed. A foreign or incomplete
 /// receipt throws, each key is revalidated through Safe, and each hash must be 64 lowercase hex
 /// characters.
 /// </summary>
 static Receipt ReadReceipt(){
  string f=Path.Combine(root,"install-receipt.json");
  if(!File.Exists(f))return new Receipt();
  Receipt r=J.Deserialize<Receipt>(File.ReadAllText(f));
  if(r==null||r.ProductId!="RMResetLiteSDK"||r.Files==null||r.Links==null)throw new InvalidDataException("Unknown installation receipt");
  foreach(KeyValuePair<string,string> q in r.Files){Safe(root,q.Key);if(!Regex.IsMatch(q.Value,"^[a-f0-9]{64}$"))throw new InvalidDataException("Invalid receipt hash");}
  return r;
 }
 static void SaveReceipt(Receipt r){
  // Writes to a uniquely named temp file and then swaps it in, so an interrupted write leaves the
  // previous receipt whole.
  string f=Path.Combine(root,"install-receipt.json"),t=f+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(t,J.Serialize(r));
  if(File.Exists(f))File.Replace(t,f,null);else File.Move(t,f);
 }
 /// <summary>
 /// Returns relative path to hash for every extracted file, the manifest included.
 /// </summary>
 static Dictionary<string,string> Extract(string dest){
  NoLinks(dest);Directory.CreateDirectory(dest);
  // The whole resource is hashed against PayloadHash, then rewound to position 0 so the zip reader
  // sees it from the start.
  using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip")){if(s==null||Hash(s)!=PayloadHash)throw new InvalidDataException("Payload hash mismatch");s.Position=0;using(var z=new ZipArchive(s,ZipArchiveMode.Read)){
   var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
   // Entries ending in "/" are skipped. Limits are 100,000,000 bytes per entry and 250,000,000 in
   // total by declared length, with no name repeated ignoring case and no entry whose upper
   // attribute bits give type 0xA000. FileMode.CreateNew makes an existing file an error rather
   // than overwriting it.
   foreach(ZipArchiveEntry e in z.Entries){if(e.FullName.EndsWith("/"))continue;string p=Safe(dest,e.FullName);total+=e.Length;if(!names.Add(e.FullName)||e.Length>100000000||total>250000000||((e.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("Invalid ZIP");Directory.CreateDirectory(Path.GetDirectoryName(p));using(Stream i=e.Open(),o=new FileStream(p,FileMode.CreateNew))i.CopyTo(o);}
  }}
  var expected=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  // Each manifest line is a 64-character hash, two spaces, then a name, so the shortest valid line
  // is 67 characters, and every named file must hash to its listed value. The file count must then
  // equal the listed entries plus the manifest, so any unlisted file fails, and the main
  // executable must be listed.
  foreach(string line in File.ReadAllLines(Path.Combine(dest,"MANIFEST-SHA256.txt"))){if(line.Length<67||line.Substring(64,2)!="  ")throw new InvalidDataException("Manifest");string h=line.Substring(66),x=line.Substring(0,64);if(HashFile(Safe(dest,h))!=x)throw new InvalidDataException("File hash mismatch: "+h);expected.Add(h,x);} expected.Add("MANIFEST-SHA256.txt",HashFile(Path.Combine(dest,"MANIFEST-SHA256.txt")));if(Directory.GetFiles(dest,"*",SearchOption.AllDirectories).Length!=expected.Count||!expected.ContainsKey("RM-Reset-Lite.exe"))throw new InvalidDataException("Payload inventory mismatch");return expected;
 }
 /// <summary>
 /// Any failure, including a COM error, yields false, so an unreadable shortcut is treated as not
 /// matching; targets compare ignoring case, arguments exactly.
 /// </summary>
 static bool LinkMatches(string file,string target,string args){
  try{if(!File.Exists(file)||!SafeReparse(file))return false;dynamic s=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));dynamic l=s.CreateShortcut(file);return string.Equals((string)l.TargetPath,target,StringComparison.OrdinalIgnoreCase)&&string.Equals((string)l.Arguments,args,StringComparison.Ordinal);}catch{return false;}
 }
 /// <summary>
 /// Accepts only .lnk files directly inside the desktop or programs folder whose names start with
 /// Product, case-sensitively.
 /// </summary>
 static bool LinkLocation(string p){return new[]{Desktop,Programs}.Any(d=>string.Equals(Path.GetDirectoryName(p),d,StringComparison.OrdinalIgnoreCase))&&Path.GetFileName(p).StartsWith(Product,StringComparison.Ordinal)&&p.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Reuses a recorded shortcut in this directory if it still points inside root and matches its
 /// record. Otherwise it takes the first free name: "Name.lnk", then "Name SDK.lnk", then "Name SDK
 /// (2).lnk" up to "(99)".
 /// </summary>
 static void AddLink(Receipt receipt,string directory,string name,string target){
  NoLinks(directory);Directory.CreateDirectory(directory);string path=null;
  var existing=receipt.Links.FirstOrDefault(l=>LinkLocation(l.Path)&&string.Equals(Path.GetDirectoryName(l.Path),directory,StringComparison.OrdinalIgnoreCase)&&l.Target.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)&&LinkMatches(l.Path,l.Target,l.Args));if(existing!=null)path=existing.Path;
  if(path==null)for(int i=0;i<100;i++){string h=Path.Combine(directory,name+(i==1?" SDK":(i==0?"":" SDK ("+i+")"))+".lnk");if(!File.Exists(h)&&!Directory.Exists(h)){path=h;break;}}
  if(path==null)throw new IOException("No free shortcut name");
  // The shortcut is saved under a temp name and then replaced or moved into place; the finally
  // block deletes the temp file if it is still there.
  string tmp=Path.Combine(directory,"RM-shortcut-"+Guid.NewGuid().ToString("N")+".lnk");
  try{
   dynamic s=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
   dynamic l=s.CreateShortcut(tmp);
   l.TargetPath=target;l.Arguments="";l.WorkingDirectory=AppDir;l.IconLocation=target+",0";l.Description="RM Reset Lite "+Version;l.Save();
   if(existing!=null)File.Replace(tmp,path,null);else File.Move(tmp,path);
  }finally{if(File.Exists(tmp))File.Delete(tmp);}
  // Saving after each shortcut lets Remove find it even if a later install step throws.
  receipt.Links.RemoveAll(l=>l.Path==path);receipt.Links.Add(new LinkRecord{Path=path,Target=target,Args=""});SaveReceipt(receipt);
 }
 /// <summary>
 /// Works depth-first, so folders emptied by removing their children are deleted too; dir itself is
 /// kept.
 /// </summary>
 static void EmptyDirectories(string dir){
  NoLinks(dir);foreach(string d in Directory.GetDirectories(dir)){EmptyDirectories(d);if(!Directory.EnumerateFileSystemEntries(d).Any())Directory.Delete(d);}
 }
 /// <summary>
 /// The receipt and registry ownership are checked before extraction, and files are recorded and
 /// saved before shortcuts and registry values are written, so a partial install still leaves a
 /// receipt for Remove.
 /// </summary>
 static void Install(){
  NoLinks(root);Directory.CreateDirectory(root);var receipt=ReadReceipt();
  // Stops if the uninstall key already names a different root.
  using(RegistryKey old=Registry.CurrentUser.OpenSubKey(Reg)){if(old!=null&&!string.Equals((string)old.GetValue("InstallLocation"),root,StringComparison.OrdinalIgnoreCase))throw new IOException("Registration belongs to a different installation");}
  string stage=Path.Combine(root,"stage-"+Guid.NewGuid().ToString("N"));
  Dictionary<string,string> expected;try{expected=Extract(stage);
  // If this version folder exists, every staged file must hash-match its copy there, and the
  // staged copies are then discarded instead of overwriting. Otherwise staging becomes the version
  // folder, and the finally block deletes any leftover staging folder.
  if(Directory.Exists(AppDir)){
   foreach(KeyValuePair<string,string> f in expected){string p=Safe(AppDir,f.Key);if(!File.Exists(p)||HashFile(p)!=f.Value)throw new IOException("Existing version was modified; preserved: "+p);}
   foreach(KeyValuePair<string,string> f in expected)File.Delete(Safe(stage,f.Key));EmptyDirectories(stage);Directory.Delete(stage);
  } else Directory.Move(stage,AppDir);}finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
  foreach(KeyValuePair<string,string> f in expected)receipt.Files[Version+"/"+f.Key]=f.Value;
  string uninstaller=Path.Combine(AppDir,"Uninstall.exe");
  string selfPath=Assembly.GetExecutingAssembly().Location;
  // An existing Uninstall.exe must be identical to the running setup, otherwise it is left in
  // place and install stops.
  if(File.Exists(uninstaller)){if(HashFile(uninstaller)!=HashFile(selfPath))throw new IOException("Unknown uninstaller preserved");}
  else File.Copy(selfPath,uninstaller);
  receipt.Files[Version+"/Uninstall.exe"]=HashFile(uninstaller);SaveReceipt(receipt);
  AddLink(receipt,Desktop,Product,Exe);AddLink(receipt,Programs,Product,Exe);
  using(RegistryKey k=Registry.CurrentUser.CreateSubKey(Reg)){
   // EstimatedSize sums each file's size in KiB truncated separately, e.g. 1500 and 3000 bytes
   // give 1 + 2 = 3.
   k.SetValue("DisplayName","RM Reset Lite 1.2 SDK (RC1)");k.SetValue("DisplayVersion",Version);k.SetValue("Publisher","BelriRia");k.SetValue("InstallLocation",root);k.SetValue("DisplayIcon",Exe+",0");k.SetValue("UninstallString","\""+uninstaller+"\" --uninstall");k.SetValue("NoModify",1,RegistryValueKind.DWord);k.SetValue("NoRepair",1,RegistryValueKind.DWord);k.SetValue("EstimatedSize",expected.Sum(p=>(int)(new FileInfo(Safe(AppDir,p.Key)).Length/1024)),RegistryValueKind.DWord);
  }
 }
 /// <summary>
 /// Modified files are kept because deletion requires a hash match, and the registry key is removed
 /// only when its InstallLocation is root.
 /// </summary>
 static void Remove(){
  // ReadReceipt runs first so a malformed receipt fails before the missing-file check, which
  // otherwise stops an empty receipt from being used.
  NoLinks(root);var receipt=ReadReceipt();if(!File.Exists(Path.Combine(root,"install-receipt.json")))throw new IOException("Missing receipt");
  foreach(LinkRecord l in receipt.Links){if(LinkLocation(l.Path)&&l.Target.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)&&LinkMatches(l.Path,l.Target,l.Args)){NoLinks(Path.GetDirectoryName(l.Path));File.Delete(l.Path);}}
  foreach(KeyValuePair<string,string> f in receipt.Files){string p=Safe(root,f.Key);if(File.Exists(p)&&HashFile(p)==f.Value)File.Delete(p);}
  using(RegistryKey k=Registry.CurrentUser.OpenSubKey(Reg)){if(k!=null&&string.Equals((string)k.GetValue("InstallLocation"),root,StringComparison.OrdinalIgnoreCase)){k.Close();Registry.CurrentUser.DeleteSubKey(Reg);}}
  // Root is deleted only if nothing is left, so a changed file keeps its folders and root.
  File.Delete(Path.Combine(root,"install-receipt.json"));EmptyDirectories(root);if(!Directory.EnumerateFileSystemEntries(root).Any())Directory.Delete(root);
 }
 /// <summary>
 /// Returns false if the dialog closes without OK; choosing the second item sets en.
 /// </summary>
 static bool Language(){
  using(var f=new Form{Text="RM Reset Lite Setup",Width=420,Height=170,StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){
   var c=new ComboBox{Left=25,Top=25,Width=350,DropDownStyle=ComboBoxStyle.DropDownList};c.Items.AddRange(new object[]{"Srpski","English"});c.SelectedIndex=0;
   var b=new Button{Text="Nastavi / Continue",Left=180,Top=70,Width=195,DialogResult=DialogResult.OK};
   f.Controls.Add(c);f.Controls.Add(b);f.AcceptButton=b;if(f.ShowDialog()!=DialogResult.OK)return false;en=c.SelectedIndex==1;return true;
  }
 }
 /// <summary>
 /// A Release value below 528040, or no key at all, is reported as missing .NET Framework 4.8; a
 /// 32-bit OS is also refused.
 /// </summary>
 static void CheckFramework(){using(RegistryKey k=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")){if(k==null||Convert.ToInt32(k.GetValue("Release",0))<528040)throw new IOException("Microsoft .NET Framework 4.8 is required");}if(!Environment.Is64BitOperatingSystem)throw new IOException("64-bit Windows required");}
 /// <summary>
 /// Exit codes are 0 for success or user cancel, 1 for a failed operation and 2 for rejected
 /// arguments.
 /// </summary>
 [STAThread] static int Main(string[] a){
  // QA mode needs exactly two arguments, the second being the test root.
  Application.EnableVisualStyles();qa=a.Length==2&&(a[0]=="--qa-install"||a[0]=="--qa-remove");root=qa?Path.GetFullPath(a[1]):DefaultRoot;
  // In QA mode a drive root, or a root lacking "installer-qa", is refused.
  if(qa&&(Path.GetPathRoot(root)==root||!root.Contains("installer-qa")))return 2;
  // Accepted forms are no arguments for an interactive install, "--remove" with an optional
  // "--en", "--uninstall" alone, or a QA pair; anything else returns 2.
  bool rm=a.Length>0&&a[0]=="--remove"&&(a.Length==1||a.Length==2&&a[1]=="--en"),un=a.Length==1&&a[0]=="--uninstall";en=rm&&a.Length==2;if(a.Length>0&&!qa&&!rm&&!un)return 2;
  // The mutex wait lasts 5 seconds, and an abandoned mutex counts as owned. Setup stops if a
  // process with the application's name runs from under root, or if its module path cannot be
  // read. "--uninstall" copies this executable to the temp folder and starts the copy with
  // "--remove", so the running file is not the Uninstall.exe that Remove deletes.
  try{using(var mutex=new Mutex(false,@"Local\RM-Reset-Lite-SDK-Setup")){bool owns;try{owns=mutex.WaitOne(5000);}catch(AbandonedMutexException){owns=true;}if(!owns)throw new IOException("Setup already running");try{CheckFramework();if(!qa&&!rm&&!Language())return 0;foreach(Process p in Process.GetProcessesByName("RM-Reset-Lite")){try{if(p.MainModule.FileName.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase))throw new IOException(T("Zatvorite ovu verziju RM Reset Lite pre nastavka.","Close this RM Reset Lite version before continuing."));}catch(Win32Exception){throw new IOException("Cannot verify running RM process. Close RM before continuing.");}}if(un){if(MessageBox.Show(T("Ukloniti novu SDK instalaciju? Istorija, aktivacije i prethodna RM instalacija ostaju sačuvane.","Remove the SDK installation? History, activations and the previous RM installation are preserved."),Product,MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return 0;string copy=Path.Combine(Path.GetTempPath(),"RM-Lite-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(Assembly.GetExecutingAssembly().Location,copy);Process.Start(new ProcessStartInfo(copy,en?"--remove --en":"--remove"){UseShellExecute=false,CreateNoWindow=true});return 0;}if(rm||(qa&&a[0]=="--qa-remove")){Remove();if(!qa)MessageBox.Show(T("Program je uklonjen. Korisnički podaci i izmenjeni fajlovi su sačuvani.","Program removed. User data and modified files are preserved."),Product);return 0;}if(!qa&&MessageBox.Show(T("Instalirati RM Reset Lite 1.2.3 RC1?\n\nReset brojača otpadnog mastila za Epson.\nEWR SDK 1.4.1. Podrška zavisi od modela i firmvera.\n\nPravi Desktop i Start prečice. Čuva postojeće prečice, instalaciju, istoriju i aktivacije.\nLokacija: ","Install RM Reset Lite 1.2.3 RC1?\n\nWaste ink counter reset for Epson.\nEWR SDK 1.4.1. Support depends on the model and firmware.\n\nCreates Desktop and Start shortcuts. Preserves existing shortcuts, installation, history and activations.\nLocation: ")+root,Product,MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return 0;Install();if(!qa&&MessageBox.Show(T("Instalacija je završena. Otvoriti Lite?","Installation completed. Open Lite?"),Product,MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)Process.Start(new ProcessStartInfo(Exe){UseShellExecute=false,WorkingDirectory=AppDir});return 0;}finally{mutex.ReleaseMutex();}}}
  catch(Exception e){ if(qa){Console.Error.WriteLine(e);File.WriteAllText(Path.Combine(Path.GetDirectoryName(root),"setup-error-"+Guid.NewGuid().ToString("N")+".txt"),e.ToString());} else MessageBox.Show(T("Postupak nije završen. Podaci nisu obrisani.\n\n","Operation incomplete. User data was not deleted.\n\n")+e.Message,Product,MessageBoxButtons.OK,MessageBoxIcon.Error); return 1;}
 }
}
