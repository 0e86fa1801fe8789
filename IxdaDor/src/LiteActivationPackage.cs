/*
 * Builds and checks activation requests that travel as pasted text. Validate caps the JSON size
 * and dispatches on Version: 1 is a single-device order and 2 is a computer licence. It returns
 * the re-serialized object. Message wraps that JSON in a block of begin marker, SHA-256 digest
 * line, base64 lines and end marker. Parse reverses the wrapping, rejects any digest mismatch and
 * validates again. Prepare creates or reuses a cached request for the current machine.
 * SaveIncoming stores a parsed request under its digest.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdaDor
{
    public static class IssuerTrust
    {
        /// <summary>
        /// The argument is not read. The key always comes from the embedded resource
        /// "RM.IssuerPublicKey", and a missing resource throws InvalidDataException.
        /// </summary>
        public static string Read(string testKey)
        {
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RM.IssuerPublicKey"))
                if (s != null) using (var r = new StreamReader(s)) return r.ReadToEnd();
            throw new InvalidDataException("Issuer key missing / Nedostaje ključ izdavaoca.");
        }
        public static bool Available(string testKey)
        {
            // Any exception, including the missing-resource one, is reported as false, and so is a
            // blank key.
            try { return !string.IsNullOrWhiteSpace(Read(testKey)); } catch { return false; }
        }
    }

    public static class RequestExchange
    {
        public const string Begin = "-----BEGIN VEXA REQUEST-----";
        public const string End = "-----END VEXA REQUEST-----";
        public const string Email = "activation@vexa.example";

        /// <summary>
        /// Produces 64 lowercase hex characters, two for each of the 32 hash bytes of the UTF-8
        /// text. Parse checks exactly this form.
        /// </summary>
        public static string Digest(string text)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        public static string Validate(string json)
        {
            // The 24000 limit counts UTF-8 bytes, not characters, and Parse applies the same limit
            // to the decoded payload.
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 24000)
                throw new InvalidDataException("Neispravan ili prevelik zahtev / Invalid or oversized request.");
            var values = Json.Object(Json.Serializer().DeserializeObject(json));
            int version = Json.Int(values, "Version", 0);
            if (version == 1)
            {
                var order = Json.Read<OrderRequest>(json);
                GrantRules.CheckOrder(order);
                // The order is written back out rather than returning the input, so every caller
                // works with the normalized form.
                return Json.Write(order);
            }
            if (version == 2)
            {
                var request = Json.Read<ComputerLicenseRequest>(json);
                ComputerLicenseRules.CheckRequest(request);
                if (!ComputerLicenseRules.OfferedPlan(request.Plan)) throw new InvalidDataException("Nepodržan plan / Unsupported plan.");
                return Json.Write(request);
            }
            throw new InvalidDataException("Nepoznata verzija zahteva / Unknown request version.");
        }

        public static string Summary(string json, bool english)
        {
            // Validation runs again, so a malformed or unknown-version request throws here as
            // well. Any version other than 1 that gets past this point is a version 2 licence.
            json = Validate(json);
            var values = Json.Object(Json.Serializer().DeserializeObject(json));
            if (Json.Int(values, "Version", 0) == 1)
            {
                var r = Json.Read<OrderRequest>(json);
                return (english ? "One reset" : "Jedan reset") + "\r\nModel: " + r.Model + "\r\n" +
                    (english ? "Serial: " : "Serijski broj: ") + r.Serial + "\r\nID: " + r.OrderId;
            }
            var c = Json.Read<ComputerLicenseRequest>(json);
            // Only the plan "MONTHLY" is described as monthly. Every other accepted plan is shown
            // as perpetual.
            return (c.Plan == "MONTHLY" ? (english ? "Monthly computer licence" : "Mesečna licenca računara") : (english ? "Perpetual computer licence" : "Trajna licenca računara")) +
                "\r\nID: " + c.RequestId;
        }

        public static string Message(string json, bool english)
        {
            json = Validate(json);
            // The digest and the base64 body both come from the same validated JSON, so Parse can
            // confirm that the body arrived intact.
            string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            var sb = new StringBuilder();
            sb.AppendLine(english ? "Vexa softver — activation request" : "Vexa softver — zahtev za aktivaciju");
            sb.AppendLine(Summary(json, english));
            sb.AppendLine(english ? "Please send me pricing and payment instructions." : "Molim ponudu i instrukcije za uplatu.");
            sb.AppendLine();
            sb.AppendLine(Begin);
            sb.AppendLine(Digest(json));
            // Splits the base64 into lines of 76 characters. For example, 200 characters become
            // lines of 76, 76 and 48.
            for (int i = 0; i < body.Length; i += 76) sb.AppendLine(body.Substring(i, Math.Min(76, body.Length - i)));
            sb.AppendLine(End);
            return sb.ToString();
        }

        public static string Parse(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || message.Length > 65536)
                throw new InvalidDataException("Nalepite ceo zahtev / Paste the complete request.");
            // The following check requires exactly one begin marker and one end marker, with the
            // end after the begin. A missing end gives -1, which is below start and is rejected.
            int start = message.IndexOf(Begin, StringComparison.Ordinal), finish = message.IndexOf(End, StringComparison.Ordinal);
            if (start < 0 || finish < start || message.IndexOf(Begin, start + Begin.Length, StringComparison.Ordinal) >= 0 || message.IndexOf(End, finish + End.Length, StringComparison.Ordinal) >= 0)
                throw new InvalidDataException("Poruka mora sadržati tačno jedan ceo Vexa zahtev / Include exactly one complete Vexa request.");
            // All whitespace, including line breaks and indentation added by mail clients, is
            // removed before the digest and the base64 are split apart.
            string payload = Regex.Replace(message.Substring(start + Begin.Length, finish - start - Begin.Length), @"\s", "");
            // The first 64 characters must be the lowercase hex digest, and at least one base64
            // character has to follow it.
            if (payload.Length < 65 || !Regex.IsMatch(payload.Substring(0, 64), @"^[a-f0-9]{64}$")) throw new InvalidDataException("Oštećen zahtev / Damaged request.");
            byte[] raw = Convert.FromBase64String(payload.Substring(64));
            if (raw.Length > 24000) throw new InvalidDataException("Zahtev je prevelik / Request too large.");
            // A decoder set to throw on invalid bytes rejects corrupted payloads instead of
            // silently substituting characters.
            string json = new UTF8Encoding(false, true).GetString(raw);
            // The digest is compared on the decoded JSON before validation, so a paste with
            // missing lines fails here with a copy-specific message.
            if (Digest(json) != payload.Substring(0, 64)) throw new InvalidDataException("Zahtev je nepotpun ili izmenjen pri kopiranju / Request was truncated or changed while copying.");
            return Validate(json);
        }

        public static string Prepare(Commerce commerce, SessionRecord record, string plan, string cache)
        {
            if (commerce.Demo) throw new InvalidOperationException("DEMO");
            if (plan != "SINGLE" && !ComputerLicenseRules.OfferedPlan(plan)) throw new InvalidDataException("Unknown plan");
            // The cache key includes the UTC date as yyyyMMdd. A request is therefore reused for
            // the same plan, installation and computer during one UTC day, and a new file is made
            // the next day.
            string key = plan + "|" + commerce.InstallationId + "|" + ComputerLicenseRules.ComputerHash() + "|" + DateTime.UtcNow.ToString("yyyyMMdd");
            if (plan == "SINGLE")
            {
                // A single reset needs a real, non-demo read in state READ_OK whose prior state
                // allows a reset, and the device must not already hold an activation.
                if (record == null || record.Demo || record.State != "READ_OK" || record.Before == null || !Parser.ResetStateAllowed(record.Before.State) || commerce.HasActivation(record))
                    throw new InvalidOperationException("Prvo očitajte štampač bez aktivne licence / Read the printer without an active licence first.");
                // For a single reset the key also binds the device identity and both hashes, so
                // another printer or changed firmware data produces a different cache file.
                key += "|" + record.Id + "|" + record.Model + "|" + record.Serial + "|" + record.EngineHash + "|" + record.DatabaseHash;
            }
            Directory.CreateDirectory(cache);
            string path = Path.Combine(cache, Digest(key) + ".json");
            // The request is created only when no cached file exists. Either way it is then
            // re-read and validated from disk.
            if (!File.Exists(path)) { if (plan == "SINGLE") commerce.CreateOrder(record, path); else commerce.CreateComputerRequest(plan, path); }
            string json = Validate(File.ReadAllText(path, Encoding.UTF8));
            bool ok;
            if (plan == "SINGLE")
            {
                var order = Json.Read<OrderRequest>(json);
                // A cached order is accepted only if it still matches this installation, this
                // computer and the recorded device. The engine and database hashes are compared
                // through GrantRules.HashBinding.
                ok = order.Version == 1 && order.InstallationId == commerce.InstallationId && order.ComputerHash == ComputerLicenseRules.ComputerHash() &&
                    order.Model == record.Model && order.Serial == record.Serial && GrantRules.HashBinding(order.EngineHash, record.EngineHash) && GrantRules.HashBinding(order.DatabaseHash, record.DatabaseHash);
            }
            else
            {
                var request = Json.Read<ComputerLicenseRequest>(json);
                ok = request.Version == 2 && request.Plan == plan && request.ComputerHash == ComputerLicenseRules.ComputerHash();
            }
            // A mismatched cache file is not replaced. The call throws, and the same file fails
            // again on retry for the same key.
            if (!ok) throw new InvalidDataException("Sačuvani zahtev ne odgovara izabranom uređaju ili licenci / Saved request does not match the selected device or licence.");
            return json;
        }

        public static string SaveIncoming(string message, string folder)
        {
            string json = Parse(message);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Digest(json) + ".rmrequest");
            // Pasting the same request twice reuses the existing file. A file with the same digest
            // name but different content throws IOException instead of being overwritten.
            if (File.Exists(path)) { if (File.ReadAllText(path, Encoding.UTF8) != json) throw new IOException("Request cache mismatch"); }
            else Files.Atomic(path, json);
            return path;
        }
    }
}
