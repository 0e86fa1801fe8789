/*
 * Reads printer details by unpacking a bundled engine from an embedded archive, checking the
 * archive and each extracted file against SHA-256 digests, running the engine with fixed info-only
 * arguments and parsing its line-delimited JSON output. Arguments builds the command only when
 * CanRead accepts the session record. Read runs the engine under a DeviceLease with a 45-second
 * limit. Parse rejects any output whose header, echoed flags, sequence numbers, result record or
 * identity differ from what was requested. Accepted results go to a per-run folder and to a latest
 * folder keyed by a hash of model and serial, which Load reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdaDor
{
    /// <summary>
    /// Plain public fields. TestOutcome starts as NOT_RUN and ConfirmedSheets as -1; every other
    /// field starts at its type default.
    /// </summary>
    public sealed class InfoPageData
    {
        public string Model, Serial, ReadAt, State, BeforeState, Workflow, Firmware, DetailsAt;
        public string[] Counters, Ink;
        public bool Verified, English;
        public Snapshot BeforeReset, AfterReset, BeforeTest, AfterTest;
        public string AfterError;
        public int RequestedSheets;
        public string TestOutcome = "NOT_RUN";
        public int ConfirmedSheets = -1;
    }
    static class PrinterDetails
    {
        /// <summary>
        /// Expected lowercase hex SHA-256 of each file extracted from the archive, keyed by its
        /// name inside the EWR folder. Read extracts exactly these entries and nothing else.
        /// </summary>
        static readonly Dictionary<string, string> Hashes = new Dictionary<string, string> {
            {"ewr.exe", "1885c2a61261886dda5730cca7bb8d3f749b4a7d8c019a9d31774a47baf521c7"},
            {"database.json", "fe1fb2e9320e661c6a45411a2496b1dc407bf9df70df3fd8dc11bd0335b13140"}};
        /// <summary>
        /// Expected digest of the whole embedded archive stream, checked before any entry is
        /// opened.
        /// </summary>
        const string ArchiveHash = "ae7cffc8120e2eb19cf0ec809935b9af16459b9199d9c6766e5adc3f7dadac1d";
        /// <summary>
        /// Reads from the stream's current position to its end, so a caller that reuses the stream
        /// must rewind it afterwards, as Read does. The result is always 64 lowercase hex
        /// characters.
        /// </summary>
        static string Hash(Stream s) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Hashing gives a fixed-length file name whatever characters the serial holds. The newline
        /// separator keeps model AB with serial C apart from model A with serial BC.
        /// </summary>
        internal static string Key(string model, string serial) { using (var m = new MemoryStream(Encoding.UTF8.GetBytes(model + "\n" + serial))) return Hash(m); }
        /// <summary>
        /// A missing key (null) and a JSON value of the wrong kind both throw here, so neither can
        /// slip through as an empty object.
        /// </summary>
        static Dictionary<string, object> Obj(object o) { var d = o as Dictionary<string, object>; if (d == null) throw new InvalidDataException("Invalid info object"); return d; }
        static object Get(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) ? v : null; }
        static string Text(Dictionary<string, object> d, string k) { return Get(d, k) as string; }
        /// <summary>
        /// True only when the key holds a real boolean equal to want. A missing key or the string
        /// "true" counts as false, so every required flag must actually be present.
        /// </summary>
        static bool Flag(Dictionary<string, object> d, string k, bool want) { var v = Get(d, k); return (v is bool) && (bool)v == want; }
        /// <summary>
        /// Null passes through unchanged. Otherwise, text over the limit or containing any
        /// character below 32, tab and newline included, is refused rather than trimmed.
        /// </summary>
        static string Clean(string s, int limit) { if (s == null) return null; if (s.Length > limit || s.Any(c => c < 32)) throw new InvalidDataException("Invalid info text"); return s; }
        internal static PrinterDetailsData Parse(string output, int exit, string model, string serial, int index = 1)
        {
            // A nonzero exit, blank output or output over two million characters is refused before
            // any JSON is parsed.
            if (exit != 0 || string.IsNullOrWhiteSpace(output) || output.Length > 2000000) throw new InvalidDataException("Info read failed");
            // Splitting on both CR and LF and dropping empty entries means CRLF endings and a
            // trailing newline produce no blank records. Each remaining line must be one JSON
            // object.
            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var records = lines.Select(x => Obj(Json.Read<Dictionary<string, object>>(x))).ToList();
            // The first record must be a hello naming the expected engine version, the info
            // command and the requested model. At least one more record must follow it.
            if (records.Count < 2 || Text(records[0], "type") != "hello" || Text(records[0], "ewr") != "1.6.1" ||
                Text(records[0], "command") != "info" || Text(records[0], "model") != model)
                throw new InvalidDataException("Info protocol mismatch");
            // The read is accepted only if the echoed options show the requested interface and no
            // cartridge, confirmation, force or USB soft reset options, with update disabled. The
            // ip key must be absent or null.
            var flags = Obj(Get(records[0], "flags"));
            if (!(Get(flags, "interface") is int) || (int)Get(flags, "interface") != index || !Flag(flags, "cartridge", false) ||
                !Flag(flags, "no_update", true) || !Flag(flags, "yes", false) || !Flag(flags, "force_yes", false) ||
                !Flag(flags, "usb_soft_reset", false) || Get(flags, "ip") != null)
                throw new InvalidDataException("Unexpected info flags");
            // Each record needs v equal to 1 and seq equal to its position, so a dropped,
            // duplicated or reordered line fails. For example, three records must carry seq 0, 1
            // and 2.
            for (int i = 0; i < records.Count; i++)
                if (!(Get(records[i], "v") is int) || !(Get(records[i], "seq") is int) ||
                    Convert.ToInt32(Get(records[i], "v")) != 1 || Convert.ToInt32(Get(records[i], "seq")) != i)
                    throw new InvalidDataException("Incomplete info stream");
            // Exactly one result record may exist, and it must be the last line. A result followed
            // by anything, such as a repeated hello, is therefore refused.
            var result = records.Last();
            if (records.Count(x => Text(x, "type") == "result") != 1 || Text(result, "type") != "result" ||
                Text(result, "command") != "info" || !Flag(result, "ok", true) || Convert.ToInt32(Get(result, "exit")) != 0)
                throw new InvalidDataException("Info result missing");
            // Identity is checked both at data level and inside printer against the requested
            // model and serial. A printer block flagged as truncated is refused.
            var data = Obj(Get(result, "data"));
            var printer = Obj(Get(data, "printer"));
            if (Text(data, "model") != model || Text(data, "serial") != serial || Text(printer, "serial") != serial ||
                string.IsNullOrWhiteSpace(serial) || Flag(printer, "truncated", true))
                throw new InvalidDataException("Info identity mismatch");
            // Only firmware and state are kept as text, capped at 80 characters each. Counters and
            // fatal_errors are re-serialized exactly as given, without interpretation. The
            // timestamp is the parse time in UTC round-trip format.
            return new PrinterDetailsData {
                Model = model, Serial = serial, Firmware = Clean(Text(data, "firmware"), 80), State = Clean(Text(printer, "state"), 80),
                AtUtc = DateTime.UtcNow.ToString("o"), RawCounters = Json.Write(Get(data, "counters")),
                HistoricalErrors = Json.Write(Get(data, "fatal_errors"))};
        }
        /// <summary>
        /// The record must be non-demo and accepted by InfoPage.CanCreate, with an allowed device,
        /// a positive index and a non-blank serial. The anchored model pattern allows 1 to 81
        /// letters, digits, spaces, dots, underscores or hyphens. A quote therefore can never close
        /// the quoted model argument.
        /// </summary>
        internal static bool CanRead(SessionRecord r)
        { return r != null && !r.Demo && InfoPage.CanCreate(r) && r.Device.Allowed && r.Device.Index > 0 &&
                !string.IsNullOrWhiteSpace(r.Serial) && Regex.IsMatch(r.Model ?? "", @"\A[A-Za-z0-9][A-Za-z0-9 ._-]{0,80}\z"); }
        internal static string Arguments(SessionRecord r)
        { if (!CanRead(r)) throw new InvalidDataException("Complete printer identity required");
          // Quoting keeps a model containing spaces as one argument. The interface number is the
          // only other variable part.
          return "--info --model \"" + r.Model + "\" --interface " + r.Device.Index + " --json --no-update"; }
        internal static PrinterDetailsData Read(SessionRecord target, string dataRoot)
        {
            // Validation runs before any folder is created, so a refused record leaves nothing on
            // disk.
            string args = Arguments(target);
            // A fresh GUID per run keeps repeated or concurrent reads from sharing extracted files
            // or logs.
            string engine = Path.Combine(dataRoot, "printer-info", Files.Stamp() + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(engine);
            // Extraction, the engine run and saving all happen while the lease is held. It is
            // disposed whether the method returns or throws.
            using (var lease = new DeviceLease())
            {
                using (var z = Assembly.GetExecutingAssembly().GetManifestResourceStream("RM.InfoEngine.zip")) {
                    if (z == null || Hash(z) != ArchiveHash) throw new InvalidDataException("Info engine archive mismatch");
                    // The rewind is required because hashing has already consumed the stream.
                    z.Position = 0; using (var a = new ZipArchive(z, ZipArchiveMode.Read))
                        foreach (var p in Hashes) { var e = a.GetEntry("EWR/" + p.Key);
                            if (e == null) throw new InvalidDataException("Info engine entry missing");
                            // Each file is hashed again from disk after it is written and closed,
                            // so the check covers the exact bytes the engine will run from.
                            string path = Path.Combine(engine, p.Key); using (var s = e.Open()) using (var o = File.Create(path)) s.CopyTo(o);
                            using (var check = File.OpenRead(path)) if (Hash(check) != p.Value) throw new InvalidDataException("Info engine hash mismatch"); }
                }
                using (var proc = new Process { StartInfo = new ProcessStartInfo(Path.Combine(engine, "ewr.exe"), args) {
                    WorkingDirectory = engine, UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 } }) {
                    // Closing standard input at once gives the engine end-of-input, so it cannot
                    // sit waiting on a prompt.
                    proc.Start(); proc.StandardInput.Close();
                    // Both pipes are drained asynchronously during the wait, so neither can fill
                    // up and stall the engine before it exits.
                    var output = proc.StandardOutput.ReadToEndAsync(); var errors = proc.StandardError.ReadToEndAsync();
                    // On timeout the engine is killed and awaited, and the read fails without
                    // retrying.
                    if (!proc.WaitForExit(45000)) {
                        proc.Kill(); proc.WaitForExit();
                        throw new IOException("Info read timeout; no automatic retry");
                    }
                    string text = output.GetAwaiter().GetResult(), error = errors.GetAwaiter().GetResult();
                    int code = proc.ExitCode;
                    // Raw stdout and stderr are saved before parsing, so the run folder keeps them
                    // even when Parse throws.
                    Files.Atomic(Path.Combine(engine, "info.jsonl"), text);
                    Files.Atomic(Path.Combine(engine, "info-stderr.txt"), error);
                    var details = Parse(text, code, target.Model, target.Serial, target.Device.Index);
                    Files.Atomic(Path.Combine(engine, "details.json"), Json.Write(details));
                    // Only output that Parse accepted reaches the latest folder. It replaces any
                    // earlier file for the same model and serial.
                    string folder = Path.Combine(dataRoot, "printer-info", "latest");
                    Directory.CreateDirectory(folder);
                    Files.Atomic(Path.Combine(folder, Key(target.Model, target.Serial) + ".json"), Json.Write(details));
                    return details;
                }
            }
        }
        /// <summary>
        /// Returns null and never throws when the serial is blank, no cached file exists, the file
        /// cannot be read, or its model, serial or Engine value do not match.
        /// </summary>
        internal static PrinterDetailsData Load(string root, SessionRecord r)
        { if (r == null || string.IsNullOrWhiteSpace(r.Serial)) return null; try {
                string p = Path.Combine(root, "printer-info", "latest", Key(r.Model, r.Serial) + ".json");
                if (!File.Exists(p)) return null;
                var d = Json.Read<PrinterDetailsData>(File.ReadAllText(p));
                return d != null && d.Model == r.Model && d.Serial == r.Serial && d.Engine == "EWR 1.6.1" ? d : null;
            } catch { return null; } }
        /// <summary>
        /// en selects English labels, otherwise Serbian. Page counts are always labelled
        /// unconfirmed, a missing firmware shows a dash, and counters and errors are printed as the
        /// JSON text stored by Parse.
        /// </summary>
        internal static string Report(PrinterDetailsData d, bool en)
        { return "RM Reset Lite 1.2.5 RC1\r\n" + d.Model + " · " + d.Serial + "\r\n" +
                (en ? "Read at: " : "Očitano: ") + d.AtUtc + "\r\nFirmware: " + (d.Firmware ?? "—") +
                "\r\nStatus: " + d.State + "\r\n" +
                (en ? "Printed pages / scans: UNCONFIRMED. Raw values are not validated usage totals." :
                      "Odštampane stranice / skeniranja: NIJE POTVRĐENO. Sirove vrednosti nisu potvrđeni ukupni brojevi.") +
                "\r\n\r\n" + (en ? "Raw counters (diagnostic only): " : "Sirovi brojači (samo dijagnostika): ") + d.RawCounters +
                "\r\n" + (en ? "Historical error codes (not current faults): " : "Istorijski kodovi grešaka (nisu trenutni kvarovi): ") +
                d.HistoricalErrors + "\r\n\r\nContoso Software · contoso.example · 000 555 01 00 · support@contoso.example"; }
    }
    /// <summary>
    /// Self-tests that run against a single file of recorded output and never touch a device.
    /// </summary>
    static class PrinterDetailsTests
    {
        static int count;
        /// <summary>
        /// Stops at the first failure, so later checks do not run. count tallies passes only.
        /// </summary>
        static void Check(bool ok, string text) { if (!ok) throw new Exception(text); count++; Console.WriteLine("PASS " + text); }
        /// <summary>
        /// Any exception counts as a rejection, so this cannot tell which check refused the input.
        /// </summary>
        static void Reject(Action action, string text) { bool rejected = false; try { action(); } catch { rejected = true; } Check(rejected, text); }
        /// <summary>
        /// Returns 0 when every check passes. Otherwise it prints the exception and returns 1.
        /// </summary>
        internal static int Run(string path)
        {
            try {
                string raw = File.ReadAllText(path);
                // Baseline parse with model L3230, serial TEST-SERIAL and interface 1. Each
                // rejection below changes one argument or one piece of the raw text.
                var details = PrinterDetails.Parse(raw, 0, "L3230", "TEST-SERIAL", 1);
                Reject(() => PrinterDetails.Parse(raw, 0, "L3230", "TEST-SERIAL", 2), "different USB index rejected");
                Check(details.Firmware == "XH19P5", "firmware from matching identity");
                // Parse never sets PageCountQuality, so this checks the value PrinterDetailsData
                // itself supplies.
                Check(details.PageCountQuality == "UNCONFIRMED", "zero and implausible statistics never verified");
                Check(details.RawCounters.Contains("747045120"), "raw diagnostic values retained without reinterpretation");
                Reject(() => PrinterDetails.Parse(raw, 1, "L3230", "TEST-SERIAL", 1), "failed process rejected");
                Reject(() => PrinterDetails.Parse(raw, 0, "L3250", "TEST-SERIAL", 1), "model mismatch rejected");
                Reject(() => PrinterDetails.Parse(raw, 0, "L3230", "OTHER", 1), "serial mismatch rejected");
                // Replace changes every occurrence of the version text, including the hello
                // record's ewr field.
                Reject(() => PrinterDetails.Parse(raw.Replace("1.6.1", "1.6.2"), 0, "L3230", "TEST-SERIAL", 1), "unknown engine rejected");
                Reject(() => PrinterDetails.Parse(raw.Replace("\"no_update\":true", "\"no_update\":false"), 0, "L3230", "TEST-SERIAL", 1), "online database updates rejected");
                Reject(() => PrinterDetails.Parse(raw.Replace("\"force_yes\":false", "\"force_yes\":true"), 0, "L3230", "TEST-SERIAL", 1), "force flag rejected");
                Reject(() => PrinterDetails.Parse(raw.Replace("\"usb_soft_reset\":false", "\"usb_soft_reset\":true"), 0, "L3230", "TEST-SERIAL", 1), "USB reset flag rejected");
                Reject(() => PrinterDetails.Parse(raw.Replace("\"truncated\":false", "\"truncated\":true"), 0, "L3230", "TEST-SERIAL", 1), "truncated status rejected");
                Reject(() => PrinterDetails.Parse(raw.Replace("\"ok\":true", "\"ok\":false"), 0, "L3230", "TEST-SERIAL", 1), "negative result rejected");
                // Keeping only the first two lines drops the final result record.
                Reject(() => PrinterDetails.Parse(string.Join("\n", raw.Split('\n').Take(2)), 0, "L3230", "TEST-SERIAL", 1), "missing final result rejected");
                Reject(() => PrinterDetails.Parse(raw + raw.Split('\n').First(), 0, "L3230", "TEST-SERIAL", 1), "extra trailing hello rejected");
                Check(PrinterDetails.Report(details, false).Contains("NIJE POTVRĐENO"), "Serbian report labels uncertainty");
                Check(PrinterDetails.Report(details, true).Contains("UNCONFIRMED"), "English report labels uncertainty");
                // Each case below makes one change to this record and undoes it before the next,
                // so each check fails for one reason only.
                var target = new SessionRecord { Model = "L3230", Serial = "TEST-SERIAL", State = "READ_OK",
                    Device = new DeviceInfo { Allowed = true, Index = 1, UsbPath = "TEST" },
                    Before = new Snapshot { State = "IDLE", Serial = "TEST-SERIAL" } };
                Check(PrinterDetails.CanRead(target), "complete identity permits read-only details");
                Check(PrinterDetails.Arguments(target) == "--info --model \"L3230\" --interface 1 --json --no-update", "command contains only fixed info flags");
                target.Demo = true;
                Reject(() => PrinterDetails.Arguments(target), "demo cannot invoke hardware");
                // Nothing in CanRead reads State directly, so this case relies on
                // InfoPage.CanCreate refusing the pending state.
                target.Demo = false; target.State = "AWAITING_RESTART";
                Check(!PrinterDetails.CanRead(target), "pending reset blocks details");
                target.State = "READ_OK"; target.Model = "L3230\" --reset";
                Reject(() => PrinterDetails.Arguments(target), "argument injection rejected");
                target.Model = "L3230"; target.Device.Index = 0;
                Reject(() => PrinterDetails.Arguments(target), "automatic interface selection prohibited");
                // Different serials or models must give different cache file names.
                Check(PrinterDetails.Key("L3230", "A") != PrinterDetails.Key("L3230", "B"), "cache isolated by serial");
                Check(PrinterDetails.Key("L3230", "A") != PrinterDetails.Key("L3250", "A"), "cache isolated by model");
                Console.WriteLine("DETAILS_PASS=" + count + "; fixtures only, no USB");
                return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
        }
    }
}
