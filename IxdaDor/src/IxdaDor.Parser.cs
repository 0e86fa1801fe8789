/*
 * Turns the text printed by an external tool into structured data and answers its interactive
 * prompts. Devices splits a device listing into DeviceInfo entries and marks each one allowed or
 * not by checking it against a Catalog. Snapshot extracts state, serial, EEPROM bytes, pad usage
 * and consumables from a status read, and it throws unless the reported identity matches both the
 * chosen device and the profile. ValidateWritePlan and ValidatePlan compare a dry-run write plan
 * with the profile's expected bytes, and ReadPlan chains these checks. PromptGate is fed the
 * accumulated output while the tool runs, and it re-runs those same checks before it ever answers
 * yes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxdaDor
{
    /// <summary>
    /// One interface from a device listing. Allowed is set to true only by Devices, and only when
    /// every check passes.
    /// </summary>
    public sealed class DeviceInfo
    {
        public int Index { get; set; }
        public string ClassName { get; set; }
        public string UsbPath { get; set; }
        public string RawModel { get; set; }
        public string Model { get; set; }
        public string Note { get; set; }
        public bool Allowed { get; set; }
        public string Display
        {
            get
            {
                return string.IsNullOrEmpty(RawModel) ? I18n.M("Neprepoznat Epson interfejs") : RawModel;
            }
        }
        /// <summary>
        /// Fields start as "" rather than null, because Devices passes Model straight to a
        /// dictionary lookup, which would throw on null.
        /// </summary>
        public DeviceInfo() { ClassName = ""; UsbPath = ""; RawModel = ""; Model = ""; Note = ""; }
    }

    public sealed class UsageRow
    {
        public string Name { get; set; }
        public string Usage { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Capped at 100 by Snapshot, while Usage keeps the raw percentage text.
        /// </summary>
        public double Percent { get; set; }
    }

    public sealed class ConsumableReading
    {
        public string Name { get; set; }
        /// <summary>
        /// Null when the line has no percentage, the value is outside 0..100, or the name appeared
        /// twice.
        /// </summary>
        public int? Percent { get; set; }
        public string Status { get; set; }
    }

    public sealed class Snapshot
    {
        public string Serial { get; set; }
        public string State { get; set; }
        public string AtUtc { get; set; }
        public Dictionary<string, int> Values { get; set; }
        public List<UsageRow> Usages { get; set; }
        public List<ConsumableReading> Consumables { get; set; }
        /// <summary>
        /// Consumables stays null until Parser.Snapshot fills it. AtUtc uses the round-trip "o"
        /// format.
        /// </summary>
        public Snapshot() { Serial = ""; State = ""; AtUtc = DateTime.UtcNow.ToString("o"); Values = new Dictionary<string, int>(); Usages = new List<UsageRow>(); }
    }

    public static class Parser
    {
        /// <summary>
        /// Example: " abc  x1  series " becomes "ABC  X1  SERIES", then the trailing word is
        /// removed and spaces collapse, giving "ABC X1". A leading word matched by the first
        /// pattern is stripped the same way.
        /// </summary>
        public static string NormalizeModel(string value)
        {
            string result = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"^EPSON\s+", "");
            result = Regex.Replace(result, @"\s+SERIES$", "");
            return Regex.Replace(result, @"\s+", " ").Trim();
        }

        public static List<DeviceInfo> Devices(string text, Catalog catalog)
        {
            List<DeviceInfo> result = new List<DeviceInfo>();
            // (?ms) lets ^ match at each line start and lets . span newlines. Each block starts at
            // a "[n] class" header, and the lazy body ends at the next header or at the end of the
            // text.
            foreach (Match match in Regex.Matches(text, @"(?ms)^\s*\[(\d+)\]\s+([^\r\n]+)\r?\n(.*?)(?=^\s*\[\d+\]\s+|\z)"))
            {
                string block = match.Groups[3].Value;
                DeviceInfo device = new DeviceInfo
                {
                    Index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                    ClassName = match.Groups[2].Value.Trim()
                };
                // The USB path is the first line that starts with two backslashes.
                Match usb = Regex.Match(block, @"(?m)^\s*(\\\\[^\r\n]+)\s*$");
                if (usb.Success) device.UsbPath = usb.Groups[1].Value.Trim();
                Match raw = Regex.Match(block, "(?m)^\\s*IEEE 1284 device ID:\\s*MDL \"([^\"\\r\\n]+)\"\\s*$");
                if (raw.Success) device.RawModel = raw.Groups[1].Value.Trim();
                Match model = Regex.Match(block, @"(?m)^\s*Database entry:\s*([^\r\n]+)");
                if (model.Success) device.Model = model.Groups[1].Value.Trim();
                // The checks run in this order, and the first failure writes the Note. The Model
                // text must equal a catalog key exactly, because keys compare ordinally and are
                // case-sensitive.
                if (!Regex.IsMatch(device.ClassName, @"^USBPRINT(?:\s|$)")) device.Note = "V1: ovaj interfejs nije omogućen za reset";
                else if (string.IsNullOrEmpty(device.UsbPath)) device.Note = "Nije potvrđena USB putanja";
                else if (!catalog.Models.ContainsKey(device.Model)) device.Note = "Nema prepoznatog modela u bazi";
                else if (!catalog.Models[device.Model].Matches(device.RawModel)) device.Note = "Nema potpunog poklapanja identiteta";
                else if (!catalog.Models[device.Model].Usable) device.Note = catalog.Models[device.Model].Support;
                else { device.Allowed = true; device.Note = catalog.Models[device.Model].Scope + " · spremno za očitavanje"; }
                result.Add(device);
            }
            // Duplicate indices make the whole listing fail rather than keeping either entry.
            if (result.GroupBy(d => d.Index).Any(g => g.Count() != 1)) throw new InvalidDataException("Duplirani indeksi interfejsa.");
            return result;
        }

        /// <summary>
        /// Plan mode reads "EEPROM 0xA &lt;- 0xVV" lines. Read mode reads "EEPROM 0xA = 0xVV (d)"
        /// lines and requires the decimal to equal the hex byte. Example: "EEPROM 0x2f = 0x1A (26)"
        /// gives key "002F" and value 26, the same four-digit form the catalog uses.
        /// </summary>
        public static Dictionary<string, int> Values(string text, bool plan)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            string pattern = plan
                ? @"(?m)^\s*EEPROM 0x([0-9A-Fa-f]{1,4}) <- 0x([0-9A-Fa-f]{2})\s*$"
                : @"(?m)^\s*EEPROM 0x([0-9A-Fa-f]{1,4}) = 0x([0-9A-Fa-f]{2})\s+\((\d+)\)\s*$";
            foreach (Match match in Regex.Matches(text, pattern))
            {
                string key = Convert.ToInt32(match.Groups[1].Value, 16).ToString("X4", CultureInfo.InvariantCulture);
                int value = Convert.ToInt32(match.Groups[2].Value, 16);
                if (!plan && int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) != value) throw new InvalidDataException("Neslaganje prikazane EEPROM vrednosti.");
                // A repeated address throws instead of keeping the first or the last value.
                if (result.ContainsKey(key)) throw new InvalidDataException("Ponovljena EEPROM adresa u jednom očitavanju.");
                result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// Uses exact string equality. The third state allows a reset but does not count as
        /// operational.
        /// </summary>
        public static bool ResetStateAllowed(string state)
        {
            return state == "IDLE" || state == "WAITING" || state == "ERROR | ERROR: SERVICE REQUEST (0x10)";
        }

        public static bool OperationalState(string state)
        {
            return state == "IDLE" || state == "WAITING";
        }

        /// <summary>
        /// Checks run in order: the identity line and the database line against the device and
        /// profile, then the unparsed-status marker, then exactly one State and one Serial line.
        /// Any failure throws InvalidDataException, so no partial snapshot is returned.
        /// </summary>
        public static Snapshot Snapshot(string text, DeviceInfo device, ModelProfile model)
        {
            Match identity = Regex.Match(text, "found \"([^\"\\r\\n]+)\"\\.");
            Match catalogEntry = Regex.Match(text, @"(?m)^\[i\] Database match:\s*([^\r\n]+)\s*$");
            if (!identity.Success || identity.Groups[1].Value != device.RawModel || !model.Matches(identity.Groups[1].Value) ||
                !catalogEntry.Success || catalogEntry.Groups[1].Value.Trim() != model.Name)
                throw new InvalidDataException("Identitet u očitavanju se ne poklapa sa izabranim uređajem.");
            if (text.IndexOf("could not be parsed", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidDataException("Status nije potpuno protumačen.");
            MatchCollection states = Regex.Matches(text, @"(?m)^\s*State:\s*([^\r\n]+)\s*$");
            MatchCollection serials = Regex.Matches(text, @"(?m)^\s*Serial:\s*([^\r\n]+)\s*$");
            if (states.Count != 1 || serials.Count != 1) throw new InvalidDataException("Nije dobijen jedinstven status i serijski broj.");
            Snapshot result = new Snapshot { State = states[0].Groups[1].Value.Trim(), Serial = serials[0].Groups[1].Value.Trim(), Values = Values(text, false) };
            // Serials shorter than 3 characters, containing control characters, or equal to the
            // two placeholder replies are rejected.
            if (result.Serial.Length < 3 || result.Serial.Any(c => c < 32) || result.Serial == "(no reply)" || result.Serial.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Nema pouzdanog serijskog broja.");
            // Every address in the profile's RequiredReads must appear among the read EEPROM
            // values.
            foreach (string key in model.RequiredReads) if (!result.Values.ContainsKey(key)) throw new InvalidDataException("Nedostaje EEPROM očitavanje 0x" + key + ". Reset je zaključan.");
            // Usage rows are read only after the first "Waste pad usage:" marker. Without it,
            // Usages stays empty.
            int counterSection = text.IndexOf("Waste pad usage:", StringComparison.Ordinal);
            if (counterSection >= 0)
            {
                // Example: "Main Pad Counter [###---] 45% (4500 / 10000)" gives Name "Glavni
                // jastučić", Usage "45%", Detail "4500 / 10000 …" and Percent 45. A 120% row keeps
                // Usage "120%" but gets Percent 100.
                foreach (Match match in Regex.Matches(text.Substring(counterSection), @"(?m)^\s*([^\r\n\[]+?)\s+\[[#\-]+\]\s+(\d+)%\s+\((\d+)\s*/\s*(\d+)\)"))
                {
                    double percent = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                    result.Usages.Add(new UsageRow { Name = TranslateGroup(match.Groups[1].Value.Trim()), Usage = match.Groups[2].Value + "%", Detail = match.Groups[3].Value + " / " + match.Groups[4].Value + " (brojač, ne senzor)", Percent = Math.Min(100, percent) });
                }
            }
            result.Consumables = new List<ConsumableReading>();
            // Scans the whole text. A match needs exactly four leading spaces, a 14-character name
            // column, an optional bar with a percentage, and an uppercase status.
            foreach (Match match in Regex.Matches(text, @"(?m)^ {4}(.{14}) (?:\[[#\-]+\][ \t]+(\d{1,3})%[ \t]+)?([A-Z][A-Z ]*)[ \t]*\r?$"))
            {
                string name = match.Groups[1].Value.Trim();
                if (string.IsNullOrEmpty(name)) continue;
                int percent;
                int? parsedPercent = null;
                if (int.TryParse(match.Groups[2].Value, out percent) && percent >= 0 && percent <= 100) parsedPercent = percent;
                ConsumableReading existing = result.Consumables.FirstOrDefault(x => x.Name == name);
                // A name seen twice is downgraded to unknown rather than picking one of the
                // readings.
                if (existing != null) { existing.Percent = null; existing.Status = "UNKNOWN"; }
                else result.Consumables.Add(new ConsumableReading { Name = name, Percent = parsedPercent, Status = match.Groups[3].Value.Trim() });
            }
            return result;
        }

        public static string TranslateGroup(string name)
        {
            if (name == "Main Pad Counter") return "Glavni jastučić";
            if (name == "Platen Pad Counter") return "Platen / rubni jastučić";
            // The two known names get local labels, an empty name becomes a generic label, and any
            // other name passes through unchanged.
            return string.IsNullOrEmpty(name) ? "Jastučić" : name;
        }

        public static void ValidateWritePlan(string text, ModelProfile profile)
        {
            Dictionary<string, int> plan = Values(text, true);
            Match count = Regex.Match(text, @"A real run would write (\d+) EEPROM byte\(s\):");
            // The three counts must agree and every expected pair must match, so extra addresses
            // are also caught. Example: Expected {002F:0, 0030:0} passes with "would write 2" and
            // both lines at 0x00. An extra 0031 line makes the plan count 3 and throws.
            if (!count.Success || int.Parse(count.Groups[1].Value, CultureInfo.InvariantCulture) != profile.Expected.Count || plan.Count != profile.Expected.Count || !MatchesExpected(plan, profile.Expected))
                throw new InvalidDataException("Plan EWR se razlikuje od profila. Reset nije dozvoljen.");
        }

        public static void ValidatePlan(string text, ModelProfile profile)
        {
            ValidateWritePlan(text, profile);
            if (!text.Contains("[DRY RUN] Nothing was written.")) throw new InvalidDataException("Nije potvrđen završetak provere bez upisa.");
        }

        public static Snapshot ReadPlan(string text, DeviceInfo device, ModelProfile profile)
        {
            // Snapshot runs first, so identity errors surface before plan errors. The state check
            // comes last and throws a different exception type.
            Snapshot snapshot = Snapshot(text, device, profile); ValidatePlan(text, profile);
            if (!ResetStateAllowed(snapshot.State)) throw new InvalidOperationException("Stanje štampača ne dozvoljava reset: " + snapshot.State);
            return snapshot;
        }

        public static bool MatchesExpected(Dictionary<string, int> actual, Dictionary<string, int> expected)
        {
            // An empty expected map returns false rather than a vacuous true.
            return expected.Count > 0 && expected.All(p => actual.ContainsKey(p.Key) && actual[p.Key] == p.Value);
        }
    }

    /// <summary>
    /// Makes at most one decision per run. After it declines or authorizes, Closed makes every
    /// later call return null. Authorized is set only on the exact confirmation path.
    /// </summary>
    public sealed class PromptGate
    {
        private readonly DeviceInfo device;
        private readonly ModelProfile profile;
        private readonly string serial;
        private readonly Action beforeAuthorize;
        public bool Authorized { get; private set; }
        public bool MenuChosen { get; private set; }
        public bool Closed { get; private set; }
        public string Refusal { get; private set; }

        /// <summary>
        /// The serial is the one captured from an earlier read, and the confirmation step requires
        /// it to be unchanged.
        /// </summary>
        public PromptGate(DeviceInfo d, ModelProfile p, string s, Action beforeWrite = null)
        {
            device = d; profile = p; serial = s; beforeAuthorize = beforeWrite; Refusal = "";
        }

        /// <summary>
        /// Takes the cumulative output and error text and returns the text to send to the tool's
        /// input, or null to keep waiting.
        /// </summary>
        public string Decide(string output, string error)
        {
            if (Closed) return null;
            string communicationTail = output + "\n" + error;
            // This runs before any prompt handling and covers both streams, so a warning anywhere
            // in the text so far declines, even when a prompt is pending.
            if (Regex.IsMatch(communicationTail, "(?i)WARNING:|DATABASE CONFLICT|independent sources disagree|preflight unavailable|Parsing replay Wireshark|cartridge ink reset rewrites|Try the reset anyway\\?"))
                return Decline("EWR je prijavio upozorenje, konflikt ili nedozvoljenu putanju.");
            // The menu is answered only once, and only if the first option has the expected
            // wording.
            if (!MenuChosen && output.TrimEnd().EndsWith("Select [1-2] (Enter = 1):", StringComparison.Ordinal))
            {
                if (!output.Contains("[1] Waste ink pad counters (the classic EWR reset)")) return Decline("Nepoznat meni izvršnog alata.");
                MenuChosen = true;
                return "1\n";
            }
            // The prompt must end with the profile's Name exactly as the catalog holds it.
            string confirmation = "Reset the waste ink pad counters of " + profile.Name + " now? [y/N]:";
            if (output.TrimEnd().EndsWith(confirmation, StringComparison.Ordinal))
            {
                try
                {
                    if (!profile.Usable) throw new InvalidDataException("Profil nije podoban za reset.");
                    // Re-reads the output present at the moment of confirmation. Identity, serial,
                    // state and the fresh BEFORE values must all still hold.
                    Snapshot read = Parser.Snapshot(output, device, profile);
                    if (read.Serial != serial) throw new InvalidDataException("Serijski broj se promenio neposredno pre upisa.");
                    if (!Parser.ResetStateAllowed(read.State)) throw new InvalidDataException("Trenutno stanje uređaja ne dozvoljava reset: " + read.State);
                    if (!output.Contains("Waste counter EEPROM values BEFORE reset:")) throw new InvalidDataException("Nedostaje sveže očitavanje unutar reset postupka.");
                    // The write plan is checked only when the output contains this marker line.
                    if (output.Contains("GARMEREL SDK bridge protocol 1")) Parser.ValidateWritePlan(output, profile);
                    // The callback runs before consent is given. If it throws, the catch declines,
                    // so a failing callback blocks the yes.
                    if (beforeAuthorize != null) beforeAuthorize();
                    Authorized = true; Closed = true;
                    return "y\n";
                }
                catch (Exception ex) { return Decline(ex.Message); }
            }
            // Any other yes/no prompt, or the typed-word prompt, is declined. Anything else
            // returns null to wait for more output.
            if (output.TrimEnd().EndsWith("[y/N]:", StringComparison.Ordinal) || output.Contains("Type 'reset' to zero every color")) return Decline("Nepoznato ili nedozvoljeno pitanje EWR-a.");
            return null;
        }

        private string Decline(string reason)
        {
            // Records the reason and closes the gate, so the refusal is final.
            Refusal = reason;
            Closed = true;
            return "n\n";
        }
    }
}
