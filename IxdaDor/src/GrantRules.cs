/*
 * Validates service orders and checks signed activation grants against them. CheckOrder enforces
 * field formats and ranges on an order, using Id and Utc for identifiers and timestamps. Verify
 * checks the RSA signature over the raw payload before parsing it, then validates the grant, its
 * embedded order and its time window. Match then ties a grant that Verify returned to the local
 * order, installation and session record; HashBinding handles the hash comparisons.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdaDor
{
    public static class GrantRules
    {
        public static void CheckOrder(OrderRequest order)
        {
            // QuoteRequired flips the amount rule: a quote order must carry 0, any other order 1
            // to 100000000.
            if (order == null || order.Version != 1 || !Id(order.OrderId) || !Id(order.InstallationId) ||
                string.IsNullOrWhiteSpace(order.Model) || string.IsNullOrWhiteSpace(order.Serial) ||
                order.Model.Length>100 || order.Serial.Length>100 || order.Model.Any(char.IsControl) || order.Serial.Any(char.IsControl) ||
                order.Operation != "WASTE_RESET" || order.AmountMinor < 0 || order.AmountMinor > 100000000 ||
                (order.QuoteRequired ? order.AmountMinor != 0 : order.AmountMinor == 0) ||
                !Regex.IsMatch(order.Currency ?? "", "^[A-Z]{3}$") ||
                (order.EngineHash ?? "").Length != 64 || !Regex.IsMatch(order.EngineHash ?? "", "^[a-f0-9]{64}$") ||
                (order.DatabaseHash ?? "").Length != 64 || !Regex.IsMatch(order.DatabaseHash ?? "", "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Invalid service order / Neispravan servisni zahtev.");
            // Called only for its exception; the parsed value is not needed here.
            Utc(order.CreatedUtc);
            // An empty ComputerHash means the order is not bound to a computer, so it is not
            // validated.
            if (!string.IsNullOrEmpty(order.ComputerHash) && !Regex.IsMatch(order.ComputerHash, "^[a-f0-9]{64}$"))
                throw new InvalidDataException("Invalid computer binding / Neispravan identitet računara.");
        }
        public static bool Id(string value) { return Regex.IsMatch(value ?? "", "^[a-f0-9]{32}$"); }
        public static DateTime Utc(string value)
        {
            DateTimeOffset parsed;
            // Any non-zero offset is rejected, even if the instant is valid. A string without an
            // offset is read in the machine's local offset, so it passes only where that offset is
            // zero.
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) || parsed.Offset != TimeSpan.Zero)
                throw new InvalidDataException("Invalid UTC timestamp / Neispravno UTC vreme.");
            return parsed.UtcDateTime;
        }
        public static PaidGrant Verify(SignedGrant signed, string publicXml, DateTime nowUtc)
        {
            // Length caps are checked before Base64 decoding. Malformed Base64 makes the decode
            // calls below throw.
            if (signed == null || (signed.PayloadBase64 ?? "").Length > 32000 || (signed.SignatureBase64 ?? "").Length > 4096) throw new InvalidDataException("Invalid activation / Neispravna aktivacija.");
            var payload = Convert.FromBase64String(signed.PayloadBase64 ?? "");
            var signature = Convert.FromBase64String(signed.SignatureBase64 ?? "");
            // The key is not kept in the key container after disposal.
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(publicXml);
                // Keys under 2048 bits fail like a bad signature. Nothing is parsed until the
                // signature over the exact payload bytes checks out.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("Invalid issuer signature / Potpis izdavaoca nije ispravan.");
            }
            var grant = Json.Read<PaidGrant>(Encoding.UTF8.GetString(payload));
            if (grant == null || grant.Version != 1 || !Id(grant.TokenId) || grant.Uses != 1 || string.IsNullOrWhiteSpace(grant.PaymentReference) || grant.PaymentReference.Length > 160) throw new InvalidDataException("Invalid paid grant / Neispravno odobrenje uplate.");
            CheckOrder(grant.Order);
            // Manual authorizations may not carry a price or payment time.
            if (grant.ManualAuthorization)
            {
                if (grant.AgreedAmountMinor != null || !string.IsNullOrEmpty(grant.PaidUtc)) throw new InvalidDataException("Manual authorization must not assert a payment.");
            }
            else if (grant.Order.QuoteRequired && grant.AgreedAmountMinor == null) throw new InvalidDataException("Missing or invalid agreed price / Nedostaje dogovoreni iznos.");
            if (grant.AgreedAmountMinor != null && (grant.AgreedAmountMinor <= 0 || grant.AgreedAmountMinor > 100000000))
                throw new InvalidDataException("Missing or invalid agreed price / Nedostaje dogovoreni iznos.");
            var issued = Utc(grant.IssuedUtc);
            // For manual authorizations, the issue time stands in as the payment time.
            var paid = grant.ManualAuthorization ? issued : Utc(grant.PaidUtc);
            var expires = Utc(grant.ExpiresUtc);
            // Allows 5 minutes of clock skew on issue. A grant issued at some time T and expiring
            // at T plus 32 days fails the 31-day limit.
            if (issued > nowUtc.AddMinutes(5) || paid > issued || expires <= nowUtc || expires <= issued || expires - issued > TimeSpan.FromDays(31))
                throw new InvalidOperationException("Activation expired or clock mismatch / Aktivacija je istekla ili vreme nije usaglaseno.");
            return grant;
        }
        /// <summary>
        /// The signed hash must be lowercase hex, but the observed one may be any case. For
        /// example, "ab…" matches "AB…".
        /// </summary>
        internal static bool HashBinding(string signedHash, string observedHash)
        {
            return (signedHash ?? "").Length == 64 && (observedHash ?? "").Length == 64 &&
                Regex.IsMatch(signedHash ?? "", "^[a-f0-9]{64}$") &&
                Regex.IsMatch(observedHash ?? "", "^[a-fA-F0-9]{64}$") &&
                string.Equals(signedHash, observedHash, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Expects a grant returned by Verify, which ensures grant.Order is non-null.
        /// </summary>
        public static void Match(PaidGrant grant, OrderRequest local, string installation, SessionRecord record)
        {
            // Compares the Json.Write text of both orders and rejects demo sessions. ComputerHash
            // is compared only when the order set one.
            if (local == null || Json.Write(grant.Order) != Json.Write(local) || grant.Order.InstallationId != installation || record == null || record.Demo || (!string.IsNullOrEmpty(grant.Order.ComputerHash) && grant.Order.ComputerHash != ComputerLicenseRules.ComputerHash()) || record.Model != grant.Order.Model || record.Serial != grant.Order.Serial || !HashBinding(grant.Order.EngineHash, record.EngineHash) || !HashBinding(grant.Order.DatabaseHash, record.DatabaseHash))
                throw new InvalidOperationException("Activation does not match this printer/order / Aktivacija ne odgovara ovom uredjaju ili zahtevu.");
        }
    }
}
