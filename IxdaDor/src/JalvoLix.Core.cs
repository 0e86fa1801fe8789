/*
 * Runs a printer maintenance workflow around an external executable: list devices, read counters
 * and a dry-run plan, reset the counters, then verify them after a power cycle. Each live step
 * creates a timestamped run folder, launches the bundle extracted by EngineManager through
 * NativeRunner, and saves its stdout, stderr, result JSON and any trace there. A SessionRecord
 * carries the state between calls: Read must leave it at READ_OK before Reset will run, and
 * Reset's outcome decides whether Verify may proceed. Save writes every state change with a hash
 * sidecar and an event line. In Demo mode, Fixtures supplies canned engine text and no device is
 * contacted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace IxdaDor
{
    /// <summary>
    /// Every public operation repoints CurrentLog and CurrentFolder, so those two fields describe
    /// only the most recent live operation.
    /// </summary>
    public sealed class Service
    {
        public readonly string DataRoot;
        public readonly bool Demo;
        public readonly EngineManager Engine;
        public readonly Commerce Commerce;
        /// <summary>
        /// Only Discover and Read set this, so later resets and verifications leave it pointing at
        /// the catalog from the last discovery or read.
        /// </summary>
        public Catalog LastCatalog;
        readonly Action<string> notify;
        /// <summary>
        /// Export falls back to CurrentFolder when it gets no record, so it exports whatever
        /// operation folder was created last.
        /// </summary>
        public string CurrentLog=""; public string CurrentFolder="";
        public Service(string root, bool demo, Action<string> progress) : this(root, demo, progress, null) { }
        /// <summary>
        /// A non-null isolatedTestDataRoot replaces the whole per-user path, including the demo or
        /// live subfolder. Both subfolders that History and Discover expect are created here, so
        /// later calls can assume they exist.
        /// </summary>
        public Service(string root, bool demo, Action<string> progress, string isolatedTestDataRoot)
        {
            Demo=demo;
            notify=progress;
            DataRoot=isolatedTestDataRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelriRia",demo?"IxdaDorReset-DEMO":"IxdaDorReset");
            Directory.CreateDirectory(Path.Combine(DataRoot,"sessions")); Directory.CreateDirectory(Path.Combine(DataRoot,"discovery"));
            Engine=new EngineManager(root,DataRoot,notify); Commerce=new Commerce(root,DataRoot,demo);
        }
        /// <summary>
        /// Each call makes a new stamped subfolder under parent and points the shared log at
        /// tok.log inside it. For example, a parent of sessions/&lt;id&gt;/runs yields
        /// runs/&lt;stamp&gt;/tok.log.
        /// </summary>
        string OperationFolder(string parent){ var f=Path.Combine(parent,Files.Stamp()); Directory.CreateDirectory(f); CurrentFolder=f; CurrentLog=Path.Combine(f,"tok.log"); return f; }
        /// <summary>
        /// Output files are named after the first word of the label. "05 Sveže očitavanje…" becomes
        /// 05-stdout.txt, 05-stderr.txt, 05-result.json and 05-trace.log. Steps that share a folder
        /// therefore need distinct leading numbers, or their files overwrite each other.
        /// </summary>
        ProcessResult Run(EngineBundle bundle,string[] args,string folder,string label,PromptGate gate)
        {
            // bundle.Check runs before the progress message and before the process starts, so a
            // failing check stops the step before anything executes.
            bundle.Check(); notify(label);
            var sw=Stopwatch.StartNew();
            var r=NativeRunner.Run(bundle.Exe,args,CurrentLog,gate,notify);
            sw.Stop();
            File.WriteAllText(Path.Combine(folder,label.Split(' ')[0]+"-stdout.txt"),r.Output,Encoding.UTF8);
            File.WriteAllText(Path.Combine(folder,label.Split(' ')[0]+"-stderr.txt"),r.Error,Encoding.UTF8);
            var result=Path.Combine(folder,label.Split(' ')[0]+"-result.json");
            Files.Atomic(result,Json.Write(new{args,exitCode=r.ExitCode,durationMs=sw.ElapsedMilliseconds,utc=DateTime.UtcNow.ToString("o")}));
            var trace=Path.Combine(Path.GetDirectoryName(bundle.Exe),"ewr_trace.log");
            // The trace is copied only if the engine left one beside its executable. The copy
            // overwrites an earlier copy of the same name.
            if(File.Exists(trace)) File.Copy(trace,Path.Combine(folder,label.Split(' ')[0]+"-trace.log"),true);
            return r;
        }
        /// <summary>
        /// Any nonzero exit code is treated as a failed read, whatever the output says. Every live
        /// caller checks this before handing output to Parser.
        /// </summary>
        static void RequireRead(ProcessResult r)
        {
            if(r.ExitCode!=0) throw new IOException("EWR je zaustavio očitavanje (kod "+r.ExitCode+"). Pogledaj tehnički zapis. Reset nije dozvoljen.");
        }
        /// <summary>
        /// For mode "--status", model L5290 and index 1, this yields --status --model L5290
        /// --interface 1 --no-update. The invariant culture keeps the index free of locale
        /// formatting.
        /// </summary>
        static string[] ReadArgs(string mode,DeviceInfo d)
        { return new[]{mode,"--model",d.Model,"--interface",d.Index.ToString(CultureInfo.InvariantCulture),"--no-update"}; }
        /// <summary>
        /// The "no interfaces" text is checked before RequireRead, so that case returns an empty
        /// list whatever the exit code is.
        /// </summary>
        public List<DeviceInfo> Discover()
        {
            if(Demo){ LastCatalog=Fixtures.Catalog(); return Parser.Devices(Fixtures.DeviceList(),LastCatalog); }
            using(new DeviceLease())
            {
                var folder=OperationFolder(Path.Combine(DataRoot,"discovery"));
                var bundle=Engine.Extract(Path.Combine(folder,"engine")); LastCatalog=bundle.Catalog;
                var r=Run(bundle,new[]{"--list","--no-update"},folder,"01 Prepoznavanje Epson USB uređaja",null);
                if(r.Output.Contains("No Epson USB interfaces found")) return new List<DeviceInfo>();
                RequireRead(r);
                return Parser.Devices(r.Output,bundle.Catalog);
            }
        }
        /// <summary>
        /// The device is re-listed and only entries with the same UsbPath, Model and RawModel that
        /// are still Allowed are kept. Zero matches or several matches both throw, so a different
        /// printer is never picked silently. Callers use the returned object, not prior, to build
        /// later arguments.
        /// </summary>
        DeviceInfo Refetch(EngineBundle bundle,DeviceInfo prior,string folder,string step)
        {
            var r=Run(bundle,new[]{"--list","--no-update"},folder,step+" Ponovna provera USB identiteta",null);
            RequireRead(r);
            var found=Parser.Devices(r.Output,bundle.Catalog).Where(d=>d.UsbPath==prior.UsbPath&&d.Model==prior.Model&&d.RawModel==prior.RawModel&&d.Allowed).ToList();
            if(found.Count!=1) throw new InvalidDataException("Izabrani USB uređaj više nije jednoznačno prisutan. Nema automatskog izbora drugog.");
            return found[0];
        }
        /// <summary>
        /// The record is saved as BLOCKED before anything runs, so a session folder and history
        /// entry exist even if the read fails. Beyond the device check, the live branch turns every
        /// exception into a BLOCKED record instead of rethrowing.
        /// </summary>
        public SessionRecord Read(DeviceInfo device)
        {
            if(device==null||!device.Allowed) throw new InvalidOperationException("Prvo izaberi prepoznat USBPRINT uređaj sa odgovarajućim profilom.");
            var record=new SessionRecord{Id=Files.Stamp(),CreatedUtc=DateTime.UtcNow.ToString("o"),Device=device,Model=device.Model,State="BLOCKED",Demo=Demo};
            record.Folder=Path.Combine(DataRoot,"sessions",record.Id); Directory.CreateDirectory(record.Folder);
            Save(record);
            if(Demo)
            {
                // The demo path reads its profile and status from Fixtures and never extracts or
                // runs the engine.
                var demoProfile=Fixtures.Catalog().Models[device.Model];
                record.Before=Parser.Snapshot(Fixtures.Status(false),device,demoProfile);
                record.Expected=demoProfile.Expected; record.Serial=record.Before.Serial; record.State="READ_OK";
                record.Note="DEMO: izmišljeno očitavanje. Štampač nije kontaktiran."; Save(record); return record;
            }
            using(new DeviceLease())
            {
                var folder=OperationFolder(Path.Combine(record.Folder,"runs"));
                try
                {
                    var bundle=Engine.Extract(Path.Combine(folder,"engine")); LastCatalog=bundle.Catalog;
                    var current=Refetch(bundle,device,folder,"01");
                    var profile=bundle.Catalog.Models[current.Model];
                    var r=Run(bundle,ReadArgs("--dry-run",current),folder,"02 Očitavanje statusa, brojača i plana bez upisa",null);
                    RequireRead(r); var snap=Parser.ReadPlan(r.Output,current,profile);
                    record.Serial=snap.Serial; record.Before=snap; record.Device=current; record.Expected=profile.Expected;
                    // The hashes captured here are what Reset and Verify later compare against.
                    // Any re-extraction that produces a different executable or database blocks
                    // those steps.
                    record.EngineHash=bundle.ExeHash; record.DatabaseHash=bundle.DbHash; record.State="READ_OK"; record.Note=profile.PlatenOnly?"Ovaj profil resetuje samo platen jastučić, NE čip glavne maintenance kutije.":"Identitet, očitavanje i plan su provereni. Nije izvršen upis.";
                }
                catch(Exception e){ record.State="BLOCKED"; record.Note=e.Message; }
                Save(record); return record;
            }
        }
        /// <summary>
        /// Unlike Read, this neither creates nor saves a SessionRecord. Failures propagate as
        /// exceptions, and the parsed snapshot is also written to snapshot.json in the new run
        /// folder.
        /// </summary>
        public Snapshot ReadTestStatus(DeviceInfo device,string expectedSerial,string parent)
        {
            if(device==null||!device.Allowed||string.IsNullOrWhiteSpace(expectedSerial)) throw new InvalidOperationException("Missing test device identity.");
            if(Demo) throw new InvalidOperationException("Live test status is unavailable in DEMO.");
            using(new DeviceLease())
            {
                var folder=OperationFolder(parent);
                var bundle=Engine.Extract(Path.Combine(folder,"engine"));
                var current=Refetch(bundle,device,folder,"01");
                var r=Run(bundle,ReadArgs("--status",current),folder,"02 Očitavanje testa bez upisa",null);
                RequireRead(r); var snap=Parser.Snapshot(r.Output,current,bundle.Catalog.Models[current.Model]);
                // A matching USB identity is not enough here; the serial reported by the printer
                // must also equal the one the caller expects.
                if(snap.Serial!=expectedSerial) throw new InvalidDataException("Promenjen serijski broj štampača / Printer serial changed.");
                Files.Atomic(Path.Combine(folder,"snapshot.json"),Json.Write(snap)); return snap;
            }
        }
        /// <summary>
        /// The preconditions run in order: a READ_OK record with a snapshot, an accepted warning
        /// with a typed serial that matches exactly after trimming, then Commerce.Require. Only
        /// after all three pass is the freshness check applied.
        /// </summary>
        public void Reset(SessionRecord record,bool warningAccepted,string typedSerial,string jobReference)
        {
            if(record==null||record.State!="READ_OK"||record.Before==null) throw new InvalidOperationException("Potrebno je novo uspešno očitavanje pre reseta.");
            if(!warningAccepted||(typedSerial??"").Trim()!=record.Serial) throw new InvalidOperationException("Potvrdi fizički servis jastučića i unesi tačan serijski broj.");
            Commerce.Require(record);
            var observed=DateTime.Parse(record.Before.AtUtc,null,DateTimeStyles.RoundtripKind);
            // The read must be no more than one minute in the future and no more than ten minutes
            // old. A read at 12:00 passes at 12:09 and fails at 12:11.
            if(observed.ToUniversalTime()>DateTime.UtcNow.AddMinutes(1)||DateTime.UtcNow-observed.ToUniversalTime()>TimeSpan.FromMinutes(10)) throw new InvalidOperationException("Očitavanje je starije od 10 minuta. Očitaj ponovo pre upisa.");
            // The consent fields are set before the demo branch and before any engine run, so they
            // are persisted even if a later step blocks the reset.
            record.PhysicalServiceConfirmed=true; record.WarningAcknowledged=true; record.ConfirmedSerial=typedSerial.Trim(); record.JobReference=(jobReference??"").Trim(); record.ConsentUtc=DateTime.UtcNow.ToString("o");
            if(Demo)
            {
                record.State="AWAITING_RESTART"; record.Note="DEMO simulacija, bez izvršavanja EWR-a ili USB upisa."; Save(record); return;
            }
            using(new DeviceLease())
            {
                var folder=OperationFolder(Path.Combine(record.Folder,"runs"));
                PromptGate gate=null;
                try
                {
                    var bundle=Engine.Extract(Path.Combine(folder,"engine"));
                    // The hashes are compared with those captured in Read, so the reset uses the
                    // same executable and database that produced the reviewed plan.
                    if(bundle.DbHash!=record.DatabaseHash||bundle.ExeHash!=record.EngineHash) throw new InvalidDataException("Alat ili baza nisu isti kao pri prvom očitavanju.");
                    var current=Refetch(bundle,record.Device,folder,"04");
                    var profile=bundle.Catalog.Models[record.Model];
                    // The live status and the dry-run plan are each checked for the recorded
                    // serial and an allowed state. Identity changes between the read and the write
                    // are caught twice.
                    var rr=Run(bundle,ReadArgs("--status",current),folder,"05 Sveže očitavanje pre reseta",null);
                    RequireRead(rr); var fresh=Parser.Snapshot(rr.Output,current,profile);
                    if(fresh.Serial!=record.Serial||!Parser.ResetStateAllowed(fresh.State)) throw new InvalidDataException("Promenjen identitet ili nedozvoljeno stanje pred upis.");
                    var prepared=Run(bundle,ReadArgs("--dry-run",current),folder,"06 Ponovna provera plana",null);
                    RequireRead(prepared); var snapshot=Parser.Snapshot(prepared.Output,current,profile);
                    if(snapshot.Serial!=record.Serial||!Parser.ResetStateAllowed(snapshot.State)) throw new InvalidDataException("Identitet ili stanje nisu stabilni tokom pripreme.");
                    // The plan is validated against the profile, and then the device is re-listed
                    // once more right before the write. The write pins to this latest Index.
                    Parser.ValidatePlan(prepared.Output,profile); current=Refetch(bundle,current,folder,"07"); record.Device=current;
                    // The delegate runs only if PromptGate invokes it during the write run. At
                    // that point it claims the entitlement and saves RESET_STARTED, so an
                    // interruption afterwards leaves a record that Verify treats as uncertain.
                    gate=new PromptGate(current,profile,record.Serial,delegate{ Commerce.Claim(record); record.State="RESET_STARTED"; record.Note="Pravo rezervisano neposredno pre potvrde upisa; ishod još nije potvrđen."; Save(record); });
                    // The write call passes no mode flag. That is the only difference from the
                    // arguments ReadArgs builds.
                    var writeArgs=new[]{"--model",current.Model,"--interface",current.Index.ToString(CultureInfo.InvariantCulture),"--no-update"};
                    var write=Run(bundle,writeArgs,folder,"08 Reset jastučića posle prihvaćenog upozorenja",gate);
                    record.WriteAuthorized=gate.Authorized;
                    var iResult=write.Output.IndexOf("Waste counter EEPROM values AFTER reset:",StringComparison.Ordinal);
                    // Proof needs all four signs together: gate authorization, exit code zero, the
                    // success text, and the AFTER-values marker. If the runner reported a refusal,
                    // that text becomes the error message.
                    bool writeProven=gate.Authorized&&write.ExitCode==0&&
                        write.Output.Contains("SUCCESS! Turn the printer OFF, then ON.")&&iResult>=0;
                    if(!writeProven) throw new IOException(!String.IsNullOrEmpty(write.Refusal)?write.Refusal:"EWR nije dao potpun dokaz završenog upisa.");
                    // Values are parsed only from the AFTER marker onward, so the BEFORE values
                    // earlier in the output cannot satisfy the comparison.
                    var result=Parser.Values(write.Output.Substring(iResult),false);
                    if(!Parser.MatchesExpected(result,profile.Expected)) throw new InvalidDataException("Neposredna provera upisanih brojača nije prošla.");
                    record.State="AWAITING_RESTART"; record.Note="Upis i neposredno ponovno očitavanje odgovaraju profilu. Sada isključi i uključi štampač njegovim dugmetom, pa proveri posle restarta.";
            }
                catch(Exception e){ record.WriteAuthorized=gate!=null&&gate.Authorized; record.State=record.WriteAuthorized||!String.IsNullOrEmpty(record.PaymentTokenId)?"RESET_UNCONFIRMED":"BLOCKED"; record.Note=e.Message+(record.WriteAuthorized?" Ne ponavljaj reset naslepo; prvo proveri posle restarta.":" Potvrda upisa nije poslata.");}
                Save(record);
            }
        }
        /// <summary>
        /// The uncertain flag is taken from the incoming state before anything changes it. It
        /// decides between VERIFIED and VERIFIED_AFTER_UNCERTAIN later on.
        /// </summary>
        public void Verify(SessionRecord record,bool restarted)
        {
            if(record==null||!Labels.CanVerify(record.State)||!restarted) throw new InvalidOperationException("Nema odgovarajućeg naloga ili nije potvrđen restart uređaja.");
            record.RestartConfirmedByOperator=true;
            bool uncertain=record.State=="RESET_STARTED"||record.State=="RESET_UNCONFIRMED";
            if(Demo)
            {
                record.After=Parser.Snapshot(Fixtures.Status(true),record.Device,Fixtures.Catalog().Models[record.Model]); record.State="VERIFIED"; record.Note="DEMO: simuliran rezultat, nije dokaz o stvarnom uređaju.";
                Save(record); return;
            }
            using(new DeviceLease())
            {
                var folder=OperationFolder(Path.Combine(record.Folder,"runs"));
                try
                {
                    // As in Reset, a bundle whose hashes differ from those recorded stops
                    // verification before the device is touched.
                    var bundle=Engine.Extract(Path.Combine(folder,"engine")); if(bundle.DbHash!=record.DatabaseHash||bundle.ExeHash!=record.EngineHash) throw new InvalidDataException("Verzija alata ili baze je promenjena u odnosu na reset.");
                    var current=Refetch(bundle,record.Device,folder,"09");
                    var r=Run(bundle,ReadArgs("--status",current),folder,"10 Očitavanje posle ponovnog uključivanja",null);
                    RequireRead(r); var snap=Parser.Snapshot(r.Output,current,bundle.Catalog.Models[record.Model]);
                    if(snap.Serial!=record.Serial) throw new InvalidDataException("To nije isti serijski broj koji je resetovan.");
                    record.After=snap;
                    if(!Parser.MatchesExpected(snap.Values,record.Expected)) throw new InvalidDataException("Neki brojači nemaju očekivane reset vrednosti. Nema automatskog ponavljanja.");
                    // Matching counters always count as confirmed. The printer's state only
                    // selects between a verified state and COUNTERS_MATCH_ERROR_STATE; a mismatch
                    // has already thrown into VERIFY_FAILED.
                    record.State=Parser.OperationalState(snap.State)?(uncertain?"VERIFIED_AFTER_UNCERTAIN":"VERIFIED"):"COUNTERS_MATCH_ERROR_STATE";
                    record.Note="Potvrđeni su isti serijski broj i očekivane brojačke vrednosti. Status: "+snap.State+". Fizički jastučići i kvalitet štampe nisu provereni softverom; proveri panel i probnu štampu.";
                }
                catch(Exception e){ record.State="VERIFY_FAILED"; record.Note=e.Message;}
                Save(record);
            }
        }
        /// <summary>
        /// The sidecar is written after session.json and hashes its saved content. History skips
        /// any session whose sidecar is missing or does not match. Commerce.Outcome and the event
        /// line follow on every save, including intermediate ones.
        /// </summary>
        public void Save(SessionRecord record)
        {
            record.UpdatedUtc=DateTime.UtcNow.ToString("o"); var path=Path.Combine(record.Folder,"session.json");
            Files.Atomic(path,Json.Write(record)); Files.Atomic(path+".sha256",Files.Hash(path));
            Commerce.Outcome(record);
            File.AppendAllText(Path.Combine(record.Folder,"events.jsonl"),Json.Write(new{utc=record.UpdatedUtc,state=record.State,note=record.Note,writeAuthorized=record.WriteAuthorized,demo=record.Demo})+Environment.NewLine,Encoding.UTF8);
        }
        public List<SessionRecord> History()
        {
            var result=new List<SessionRecord>();
            // Records are skipped if they fail the hash check, fail to parse, or belong to the
            // other mode. Folder is rebuilt from the file location rather than trusted from the
            // JSON.
            foreach(var file in Directory.GetFiles(Path.Combine(DataRoot,"sessions"),"session.json",SearchOption.AllDirectories))
                try{ var sha=file+".sha256"; if(!File.Exists(sha)||File.ReadAllText(sha).Trim()!=Files.Hash(file)) continue; var r=Json.Read<SessionRecord>(File.ReadAllText(file,Encoding.UTF8)); if(r.Demo!=Demo) continue; r.Folder=Path.GetDirectoryName(file); result.Add(r);}catch{}
            // CreatedUtc strings in "o" format sort chronologically, so the newest 500 sessions
            // are returned first.
            return result.OrderByDescending(r=>r.CreatedUtc).Take(500).ToList();
        }
        public string Export(SessionRecord record,string destination)
        {
            var folder=record==null?CurrentFolder:record.Folder;
            if(String.IsNullOrEmpty(folder)||!Directory.Exists(folder)) throw new InvalidOperationException("Još nema zapisa za izvoz.");
            if(File.Exists(destination)) throw new IOException("Odredište već postoji. Izaberi novo ime da ne prepišemo raniji izveštaj.");
            // Creating the archive on an existing path is refused beforehand, so earlier reports
            // are never overwritten.
            using(var zip=ZipFile.Open(destination,ZipArchiveMode.Create))
            {
                foreach(var f in Directory.GetFiles(folder,"*",SearchOption.AllDirectories))
                {
                    // The relative path is cut from the folder prefix. Any segment named engine
                    // and any .tmp file are left out, so extracted engine copies stay out of the
                    // archive.
                    var rel=f.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar); var parts=rel.Split(Path.DirectorySeparatorChar);
                    if(parts.Any(p=>p.Equals("engine",StringComparison.OrdinalIgnoreCase))||f.EndsWith(".tmp",StringComparison.OrdinalIgnoreCase)) continue;
                    zip.CreateEntryFromFile(f,rel.Replace('\\','/')); }
                var note=zip.CreateEntry("O-IZVESTAJU.txt");
                using(var w=new StreamWriter(note.Open(),Encoding.UTF8))w.Write("Kestrel Printer Service 1.1.0 PILOT\r\nEWR: 1.4.1\r\n"+(Demo?"DEMO PODACI - NIJE HARDVERSKI DOKAZ\r\n":"Stvarni lokalni servisni zapis.\r\n")+"Sadrži serijski broj, model i tehničke USB putanje. Ne dokazuje fizički servis jastučića. Ne šalje se automatski.\r\n");
            }
            return destination;
        }
    }

    /// <summary>
    /// Canned engine output and a one-model database, shaped like the real text that Parser reads.
    /// The demo paths and tests use it instead of hardware.
    /// </summary>
    public static class Fixtures
    {
        public static string Database()
        {
            // Within each pad group, addresses and reset values pair up by position, so both lists
            // must stay the same length.
            return "{\"schema_version\":4,\"models\":{\"L5290\":{\"rkey\":1,\"wkey\":\"DEMO-NO-TRANSPORT\",\"rlen\":2,\"wlen\":2,\"mem_high\":2047,\"aliases\":[\"Epson L5290/L5296/L5298\"],\"pad_groups\":[{\"kind\":\"platen\",\"desc\":\"Platen Pad Counter\",\"addresses\":[28,52,53,54,55,255],\"reset\":[0,0,0,94,94,94]},{\"kind\":\"main\",\"desc\":\"Main Pad Counter\",\"addresses\":[47,48,49,50,51,252,253,254],\"reset\":[0,0,0,0,0,0,0,0]}]}}}";
        }
        public static Catalog Catalog(){return IxdaDor.Catalog.Parse(Database());}
        public static string DeviceList()
        {
            return "EWR - Epson Waste Reset\r\nVersion 1.4.1\r\nDetected Epson USB interfaces (in automatic fallback order):\r\n\r\n  [1] USBPRINT mi_01\r\n      \\\\?\\usbprint#DEMO-L5290#demo-only\r\n      IEEE 1284 device ID: MDL \"L5290 Series\"\r\n      Database entry:      L5290\r\n\r\n  [2] IMAGE mi_00\r\n      \\\\?\\usb#DEMO-SCANNER#demo-only\r\n      IEEE 1284 device ID: (no reply)\r\n\r\nUse --interface <n> to pin a run to one specific interface.\r\n";
        }
        /// <summary>
        /// Returns the first parsed entry from DeviceList, which is the USBPRINT interface listed
        /// as [1].
        /// </summary>
        public static DeviceInfo Device(){return Parser.Devices(DeviceList(),Catalog())[0];}
        public static string Status(bool after)
        {
            var p=Catalog().Models["L5290"]; var sb=new StringBuilder();
            sb.Append("Version 1.4.1\r\n[i] Detecting the connected printer... found \"L5290 Series\".\r\n[i] Database match: L5290\r\n");
            sb.Append("  State:  "+(after?"IDLE":"ERROR | ERROR: SERVICE REQUEST (0x10)")+"\r\n  Serial: DEMO5290ONLY\r\n");
            sb.Append("  Waste counter EEPROM values:\r\n");
            // Before restart, keys "0032" and "0033" get values that differ from Expected, so the
            // before snapshot fails MatchesExpected. After restart, every key carries its expected
            // value.
            foreach(var kv in p.Expected){ int v=kv.Value; if(!after&&kv.Key=="0032") v=150; if(!after&&kv.Key=="0033") v=13; sb.AppendFormat(CultureInfo.InvariantCulture,"    EEPROM 0x{0} = 0x{1:X2} ({1})\r\n",kv.Key,v);}
            sb.Append("  Waste pad usage:\r\n    Main Pad Counter             ["+(after?"----------":"##########")+"] "+(after?"  0%  (0 / 3416)":"101%  (3478 / 3416)")+"\r\n");
            return sb.ToString();
        }
        /// <summary>
        /// Renames the values header to the BEFORE form and appends the confirmation prompt that
        /// the write run waits on.
        /// </summary>
        public static string Preflight(){return Status(false).Replace("Waste counter EEPROM values:","Waste counter EEPROM values BEFORE reset:")+"\r\nReset the waste ink pad counters of L5290 now? [y/N]: ";}
        public static string Plan()
        {
            var sb=new StringBuilder(Status(false));
            // The stated count of 14 matches the six platen addresses plus the eight main
            // addresses in Database. Changing either group requires changing this text.
            var p=Catalog().Models["L5290"]; sb.Append("\r\nA real run would write 14 EEPROM byte(s):\r\n");
            foreach(var kv in p.Expected) sb.AppendFormat(CultureInfo.InvariantCulture,"    EEPROM 0x{0} <- 0x{1:X2}\r\n",kv.Key,kv.Value);
            sb.Append("[DRY RUN] Nothing was written. Run without --dry-run to perform the reset.\r\n");
            return sb.ToString();
        }
    }
}
