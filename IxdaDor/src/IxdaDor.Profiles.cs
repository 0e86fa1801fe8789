/*
 * Builds a Catalog of ModelProfile entries from a JSON database. Parse walks the "models" object,
 * or the root when there is none, and creates one profile for each object entry. ReadProfile fills
 * that profile, layering the entry's own keys over any inherited spec. An exception becomes the
 * profile's BlockReason, so a bad entry stays listed but is not Usable. Each profile's Expected
 * map and RequiredReads list are what Parser checks reads and write plans against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IxdaDor
{
    public sealed class PadGroup
    {
        public string Name { get; set; }
        public string Kind { get; set; }
        // Required resets are an exact address map. Missing/conflicting values abort
        // the profile: no mathematical default or all-zero conversion is performed.
        public Dictionary<string, int> Reset { get; set; }
        public PadGroup() { Name = ""; Kind = ""; Reset = new Dictionary<string, int>(); }
    }

    public sealed class ModelProfile
    {
        public string Name { get; set; }
        public List<string> Aliases { get; set; }
        public List<PadGroup> Groups { get; set; }
        /// <summary>
        /// Maps four-digit uppercase hex addresses to reset bytes, collected across all groups.
        /// </summary>
        public Dictionary<string, int> Expected { get; set; }
        /// <summary>
        /// Lists reset addresses first, then counter byte addresses not already present.
        /// </summary>
        public List<string> RequiredReads { get; set; }
        public string BlockReason { get; set; }
        public bool PlatenOnly { get; set; }

        public string Scope { get { return PlatenOnly ? "Samo platen / rubni jastučić" : "Jastučići iz profila"; } }
        public string Support { get { return string.IsNullOrEmpty(BlockReason) ? "Profil postoji — nije hardverska potvrda" : BlockReason; } }
        /// <summary>
        /// A profile that failed partway can hold some Expected entries, but its BlockReason keeps
        /// it unusable.
        /// </summary>
        public bool Usable { get { return string.IsNullOrEmpty(BlockReason) && Expected.Count > 0; } }

        public ModelProfile()
        {
            Name = ""; Aliases = new List<string>(); Groups = new List<PadGroup>();
            Expected = new Dictionary<string, int>(); RequiredReads = new List<string>();
            BlockReason = "";
        }

        /// <summary>
        /// Both sides are normalized, so case, extra spaces and a trailing series word do not
        /// affect the match.
        /// </summary>
        public bool Matches(string reported)
        {
            string n = Parser.NormalizeModel(reported);
            return n == Parser.NormalizeModel(Name) || Aliases.Any(a => Parser.NormalizeModel(a) == n);
        }
    }

    public sealed class Catalog
    {
        public Dictionary<string, ModelProfile> Models = new Dictionary<string, ModelProfile>(StringComparer.Ordinal);

        public static Catalog Parse(string json)
        {
            Dictionary<string, object> root = Json.Object(Json.Serializer().DeserializeObject(json));
            if (root == null) throw new InvalidDataException("Baza nije JSON objekat.");
            // A missing schema_version counts as 0. Any version above 4 rejects the whole
            // database.
            if (Json.Int(root, "schema_version", 0) > 4) throw new InvalidDataException("Nepodržana verzija baze. Reset nije dozvoljen.");
            // Without a "models" object, the root itself is the model map, which is why the specs,
            // version and underscore keys are skipped below.
            Dictionary<string, object> models = Json.Object(Json.Get(root, "models")) ?? root;
            Dictionary<string, object> specs = Json.Object(Json.Get(root, "specs"));
            Catalog catalog = new Catalog();
            foreach (KeyValuePair<string, object> item in models)
            {
                if (item.Key == "specs" || item.Key == "schema_version" || item.Key.StartsWith("_", StringComparison.Ordinal)) continue;
                Dictionary<string, object> raw = Json.Object(item.Value);
                // Entries that are not objects are dropped entirely, not listed as blocked.
                if (raw == null) continue;
                ModelProfile profile = new ModelProfile { Name = item.Key };
                // The profile is added before it is read, so it stays in the catalog when
                // ReadProfile throws.
                catalog.Models.Add(item.Key, profile);
                try { ReadProfile(item.Key, raw, specs, profile); }
                catch (Exception ex) { profile.BlockReason = ex.Message; }
            }
            // Only the number of profiles is checked, so a catalog whose profiles are all blocked
            // still parses.
            if (catalog.Models.Count == 0) throw new InvalidDataException("Baza ne sadrži modele.");
            return catalog;
        }

        // A malformed specification is never repaired or normalized. The profile
        // remains excluded.
        private static void ReadProfile(string name, Dictionary<string, object> raw,
            Dictionary<string, object> specs, ModelProfile profile)
        {
            if (name.Any(c => c < 32 || c == '"' || c == '\\')) throw new InvalidDataException("Nedozvoljeno ime modela.");
            // With a spec, its keys are copied first and the entry's own keys override them.
            // Example: a spec with wlen 1 and an entry with wlen 2 gives 2.
            Dictionary<string, object> merged = new Dictionary<string, object>(raw);
            if (Json.Get(raw, "spec") != null)
            {
                Dictionary<string, object> spec = Json.Object(Json.Get(specs, Json.Text(raw, "spec")));
                if (spec == null) throw new InvalidDataException("Nedostaje nasleđeni profil.");
                merged = new Dictionary<string, object>(spec);
                foreach (var pair in raw) merged[pair.Key] = pair.Value;
            }
            // Non-string aliases are skipped.
            foreach (object alias in Json.Array(Json.Get(merged, "aliases")))
                if (alias is string) profile.Aliases.Add((string)alias);
            // Only a boolean true blocks the profile. A string "true" does not.
            if (object.Equals(Json.Get(merged, "conflict"), true)) throw new InvalidDataException("Sukob izvora — reset blokiran");
            // rkey only has to be present and non-null, while wkey must be non-blank text.
            if (Json.Get(merged, "rkey") == null || string.IsNullOrWhiteSpace(Json.Text(merged, "wkey")))
                throw new InvalidDataException("Nema potpunog USB profila");
            // Defaults are two-byte widths and a highest address of 2047.
            int addressWidth = Json.Int(merged, "wlen", 2);
            int readWidth = Json.Int(merged, "rlen", 2);
            int maxAddress = Json.Int(merged, "mem_high", 2047);
            if ((addressWidth != 1 && addressWidth != 2) || (readWidth != 1 && readWidth != 2))
                throw new InvalidDataException("Nepodržana širina adrese");
            if (Json.Array(Json.Get(merged, "close_ops")).Length > 0)
                throw new InvalidDataException("Commit profile requires additional validation");
            object[] groups = Json.Array(Json.Get(merged, "pad_groups"));
            if (groups.Length == 0) throw new InvalidDataException("Nema strukturiranog profila jastučića");
            foreach (object groupObj in groups)
            {
                Dictionary<string, object> group = Json.Object(groupObj);
                if (group == null) throw new InvalidDataException("Neispravna grupa jastučića");
                object[] addresses = Json.Array(Json.Get(group, "addresses"));
                object[] resets = Json.Array(Json.Get(group, "reset"));
                // Addresses and reset bytes pair up by position, and a missing value is never
                // filled in.
                if (addresses.Length != resets.Length) throw new InvalidDataException("Nepotpune reset vrednosti — ne pretpostavljamo nule");
                PadGroup pad = new PadGroup { Name = Json.Text(group, "desc"), Kind = Json.Text(group, "kind") };
                for (int i = 0; i < addresses.Length; i++)
                {
                    int address = Convert.ToInt32(addresses[i], CultureInfo.InvariantCulture);
                    int reset = Convert.ToInt32(resets[i], CultureInfo.InvariantCulture);
                    // Example: with wlen 1, address 300 is rejected even though it is below
                    // mem_high 2047.
                    if (address < 0 || address > maxAddress || address > (addressWidth == 1 ? 255 : 65535) || reset < 0 || reset > 255)
                        throw new InvalidDataException("Adresa ili vrednost izvan opsega");
                    string key = address.ToString("X4", CultureInfo.InvariantCulture);
                    // Expected is shared across the profile's groups, so an address repeated in
                    // two groups also fails.
                    if (profile.Expected.ContainsKey(key)) throw new InvalidDataException("Ponovljena reset adresa");
                    pad.Reset.Add(key, reset); profile.Expected.Add(key, reset); profile.RequiredReads.Add(key);
                }
                // Treating counter byte addresses as required reads ensures verification
                // fails safely when the printer cannot report one of them.
                foreach (object counterObj in Json.Array(Json.Get(group, "counters")))
                {
                    Dictionary<string, object> counter = Json.Object(counterObj);
                    foreach (object byteObj in Json.Array(Json.Get(counter, "bytes")))
                    {
                        Dictionary<string, object> immutableByte = Json.Object(byteObj);
                        // A counter byte may be a plain number or an object with "addr". An object
                        // without "addr" yields -1 and is rejected. Counter addresses are bounded
                        // by the read width, not the write width.
                        int counterAddress = immutableByte == null ? Convert.ToInt32(byteObj, CultureInfo.InvariantCulture) : Json.Int(immutableByte, "addr", -1);
                        if (counterAddress < 0 || counterAddress > maxAddress || counterAddress > (readWidth == 1 ? 255 : 65535))
                            throw new InvalidDataException("Neispravna adresa za očitavanje");
                        string key = counterAddress.ToString("X4", CultureInfo.InvariantCulture);
                        if (!profile.RequiredReads.Contains(key)) profile.RequiredReads.Add(key);
                    }
                }
                profile.Groups.Add(pad);
            }
            // Groups whose address lists are all empty end up here.
            if (profile.Expected.Count == 0) throw new InvalidDataException("Nema USB-resetabilnih jastučića");
            // Groups without reset bytes are ignored, so PlatenOnly is true when every group that
            // resets something has Kind "platen".
            profile.PlatenOnly = profile.Groups.Where(g => g.Reset.Count > 0).All(g => g.Kind == "platen");
        }
    }
}
