/*
 * Sells and enforces reset rights for a printer reset tool, keeping all state as files under
 * dataRoot/commerce. Orders and per-computer requests are written there and exported. Signed
 * activations are verified with the issuer public key and then stored. Before each reset, Claim
 * reserves one right by creating claim files with FileMode.CreateNew while it holds a lock file.
 * Any claim whose session on disk is not proven verified blocks further orders and claims. Find
 * and Require pick a usable right and fill Active or ActiveComputer, and Outcome appends the
 * result of each reset to a log.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Web.Script.Serialization;

namespace IxdaDor {
public sealed class Commerce {
    /// <summary>
    /// data is the commerce folder, config is settings/shop.json and publicKey is
    /// settings/issuer-public.xml, both under root.
    /// </summary>
    readonly string data, config, publicKey;
    /// <summary>
    /// In demo mode every payment path is refused, and Require only checks that the session is also
    /// a demo.
    /// </summary>
    public readonly bool Demo;
    public readonly string InstallationId;

    public ShopSettings Settings { get; private set; }
    /// <summary>
    /// Set by Import and Find, and cleared at the start of every Find.
    /// </summary>
    public PaidGrant Active { get; private set; }
    /// <summary>
    /// Set by ImportActivation and FindComputer, and cleared by Find and FindComputer before they
    /// search.
    /// </summary>
    public ComputerLicense ActiveComputer { get; private set; }

    /// <summary>
    /// Directory.CreateDirectory does nothing for folders that already exist, so the constructor is
    /// safe to run on every start.
    /// </summary>
    public Commerce(string root, string dataRoot, bool demo) {
        data = Path.Combine(dataRoot, "commerce"); Directory.CreateDirectory(data);
        Directory.CreateDirectory(Path.Combine(data, "orders")); Directory.CreateDirectory(Path.Combine(data, "grants"));
        Directory.CreateDirectory(Path.Combine(data, "claims")); Directory.CreateDirectory(Path.Combine(data, "computer-requests")); Directory.CreateDirectory(Path.Combine(data, "computer-grants"));
        config = Path.Combine(root, "settings", "shop.json"); publicKey = Path.Combine(root, "settings", "issuer-public.xml");
        Demo = demo;
        string idFile = Path.Combine(data, "installation-id.txt");
        // The ID is generated only on first run and then reused, because orders and the names of
        // order claim files embed it.
        if (!File.Exists(idFile)) Files.Atomic(idFile, Guid.NewGuid().ToString("N"));
        InstallationId = File.ReadAllText(idFile).Trim();
        // An ID file edited to a value GrantRules.Id rejects stops construction instead of being
        // replaced.
        if (!GrantRules.Id(InstallationId)) throw new InvalidDataException("Invalid installation ID / Neispravan ID instalacije.");
        ReloadSettings();
    }
    public void ReloadSettings() {
        // A missing shop.json yields default settings, which must still pass the checks below.
        Settings = File.Exists(config) ? Json.Read<ShopSettings>(File.ReadAllText(config, Encoding.UTF8)) : new ShopSettings();
        // Prices are minor units from 0 to 100000000 inclusive, and the currency must be three
        // uppercase letters. A null Currency is tested as empty and fails. A null result from
        // Json.Read also throws.
        if (Settings == null || new[] { Settings.ResetPriceMinor, Settings.MonthlyPriceMinor, Settings.YearlyPriceMinor, Settings.PerpetualPriceMinor }.Any(x => x < 0 || x > 100000000) || !Regex.IsMatch(Settings.Currency ?? "", "^[A-Z]{3}$"))
            throw new InvalidDataException("Invalid shop settings / Neispravna podesavanja prodaje.");
    }
    bool KeyAvailable { get { return IssuerTrust.Available(publicKey); } }
    string ReadPublicKey() { return IssuerTrust.Read(publicKey); }
    /// <summary>
    /// Selling needs non-demo mode, a positive reset price or price-on-request, and an available
    /// issuer key.
    /// </summary>
    public bool ShopReady { get { return !Demo && (Settings.ResetPriceMinor > 0 || Settings.PriceOnRequest) && KeyAvailable; } }
    public string Price {
        get {
            if (Settings.ResetPriceMinor <= 0) return I18n.T("PricePending");
            // Minor units are divided by 100 and shown with two decimals. For example, 123456 with
            // currency EUR shows as "1,234.56 EUR" in English and as "1.234,56 EUR" otherwise.
            return(Settings.ResetPriceMinor / 100m).ToString("N2", CultureInfo.GetCultureInfo(I18n.Language == "en" ? "en-GB" : "sr-Latn-RS")) + " " + Settings.Currency;
        }
    }
    /// <summary>
    /// Checks run in order: demo, then a pending computer claim, then a missing key. The method
    /// reports the first computer license that verifies, matches this computer's hash and is not a
    /// used ONCE plan. Unlike FindComputer it neither ranks plans nor matches the session.
    /// Unreadable files are skipped.
    /// </summary>
    public string LicenseSummary() {
        if (Demo) return "DEMO";
        if (HasUnresolvedComputerClaim()) return "Prethodni reset čeka završnu proveru / Previous reset awaits verification.";
        if (!KeyAvailable) return "Nedostaje javni ključ izdavaoca / Issuer key missing.";
        var hash = ComputerLicenseRules.ComputerHash();
        foreach (var file in Directory.GetFiles(Path.Combine(data, "computer-grants"), "*.rmlicense")) {
            try {
                var c = ComputerLicenseRules.Verify(Json.Read<SignedGrant>(File.ReadAllText(file, Encoding.UTF8)), ReadPublicKey(), DateTime.UtcNow);
                if (c.Request.ComputerHash != hash || (c.Request.Plan == "ONCE" && IsClaimed(c.TokenId)))
                    continue;
                return "Aktivna licenca / Active license: " + c.Request.Plan + "\n" + (string.IsNullOrEmpty(c.ExpiresUtc) ? "Bez isteka / No expiry" : "Do / Until: " + GrantRules.Utc(c.ExpiresUtc).ToLocalTime().ToString("g"));
            } catch {
                continue;
            }
        }
        return "Nema važeće licence računara / No valid computer license.";
    }
    /// <summary>
    /// The quoted amount follows the plan: MONTHLY, YEARLY and PERPETUAL use their own prices, and
    /// any other offered plan uses the reset price.
    /// </summary>
    public ComputerLicenseRequest CreateComputerRequest(string plan, string destination) {
        if (Demo || !ComputerLicenseRules.OfferedPlan(plan)) throw new InvalidOperationException("Computer license request unavailable / Zahtev za licencu računara nije dostupan.");
        if (File.Exists(destination)) throw new IOException(I18n.T("FileExists"));
        var r = new ComputerLicenseRequest {
            Version = 2, RequestId = Guid.NewGuid().ToString("N"), ComputerHash = ComputerLicenseRules.ComputerHash(),
            Operation = "WASTE_RESET", Plan = plan,
            QuotedAmountMinor = plan == "MONTHLY" ? Settings.MonthlyPriceMinor : plan == "YEARLY" ? Settings.YearlyPriceMinor : plan == "PERPETUAL" ? Settings.PerpetualPriceMinor : Settings.ResetPriceMinor,
            Currency = Settings.Currency, CreatedUtc = DateTime.UtcNow.ToString("o")
        };
        ComputerLicenseRules.CheckRequest(r);
        var text = Json.Write(r);
        // A local copy named by RequestId is saved before the exported file is written.
        Files.Atomic(Path.Combine(data, "computer-requests", r.RequestId + ".json"), text);
        // CreateNew makes the export fail if the destination appeared after the File.Exists check,
        // so no existing file is ever overwritten. The text is written as UTF-8 without a BOM.
        using (var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            writer.Write(text);
        return r;
    }
    public OrderRequest CreateOrder(SessionRecord record, string destination) {
        // An order needs a ready shop and a non-demo session that read successfully. Its pre-reset
        // printer state must also be one Parser allows for a reset.
        if (!ShopReady || record == null || record.State != "READ_OK" || record.Demo || record.Before == null || !Parser.ResetStateAllowed(record.Before.State)) throw new InvalidOperationException(I18n.T("OrderNotReady"));
        if (HasUnresolvedDeviceClaim(record)) throw new InvalidOperationException(I18n.Language == "en" ? "A previous reset right is reserved and its outcome needs RM operator review. Do not purchase another right for this printer." : "Pravo za prethodni reset je rezervisano i ishod zahteva pregled RM operatora. Ne kupujte novo pravo za ovaj stampac.");
        // Find also fills ActiveComputer, so the next check refuses an order when either a device
        // grant or a computer license is already usable.
        var existing = Find(record);
        if (existing != null || ActiveComputer != null) throw new InvalidOperationException(I18n.T("AlreadyActivated"));
        // QuoteRequired is true only when the reset price is zero and price-on-request is set.
        // Engine and database hashes are lowercased, and null becomes empty.
        var o = new OrderRequest {
            Version = 1, OrderId = Guid.NewGuid().ToString("N"), InstallationId = InstallationId,
            ComputerHash = ComputerLicenseRules.ComputerHash(),
            Model = record.Model, Serial = record.Serial, Operation = "WASTE_RESET",
            QuoteRequired = Settings.ResetPriceMinor == 0 && Settings.PriceOnRequest,
            AmountMinor = Settings.ResetPriceMinor, Currency = Settings.Currency,
            CreatedUtc = DateTime.UtcNow.ToString("o"), EngineHash = (record.EngineHash ?? "").ToLowerInvariant(),
            DatabaseHash = (record.DatabaseHash ?? "").ToLowerInvariant()
        };
        GrantRules.CheckOrder(o);
        if (File.Exists(destination)) throw new IOException(I18n.T("FileExists"));
        var text = Json.Write(o);
        // Orders are kept locally by OrderId, because ReadAndCheck and the claim checks later load
        // them to match grants and claims.
        Files.Atomic(Path.Combine(data, "orders", o.OrderId + ".json"), text);
        using(var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
        using(var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text);
        return o;
    }
    /// <summary>
    /// Fails closed: a claim file that is malformed, unreadable or unprovable counts as unresolved
    /// and returns true. Claims with a plan are computer claims and are skipped if the plan is
    /// valid. Device claims for another model or serial are ignored. Both the token claim and the
    /// order-&lt;installation&gt;-&lt;order&gt; claim written by ClaimLocked carry TokenId, OrderId
    /// and SessionId, so each is checked here.
    /// </summary>
    bool HasUnresolvedDeviceClaim(SessionRecord ready) {
        foreach (var file in Directory.GetFiles(Path.Combine(data, "claims"), "*.json")) {
            try {
                var m = Json.Object(Json.Serializer().DeserializeObject(File.ReadAllText(file, Encoding.UTF8)));
                if (m == null) return true;
                var plan = Json.Text(m, "Plan");
                if (!string.IsNullOrEmpty(plan)) {
                    if (!ComputerLicenseRules.ValidPlan(plan)) return true;
                    continue;
                }
                var tokenId = Json.Text(m, "TokenId");
                var orderId = Json.Text(m, "OrderId");
                var sessionId = Json.Text(m, "SessionId");
                if (!GrantRules.Id(tokenId) || !GrantRules.Id(orderId) || !Regex.IsMatch(sessionId ?? "", "^[a-zA-Z0-9-]{1,80}$")) return true;
                var orderPath = Path.Combine(data, "orders", orderId + ".json");
                if (!File.Exists(orderPath)) return true;
                var order = Json.Read<OrderRequest>(File.ReadAllText(orderPath, Encoding.UTF8));
                GrantRules.CheckOrder(order);
                if (order.OrderId != orderId || order.InstallationId != InstallationId) return true;
                if (order.Model != ready.Model || order.Serial != ready.Serial) continue;
                // Sessions live in a sessions folder beside the commerce folder. session.json must
                // match the hash stored in its .sha256 sidecar.
                var sessionFile = Path.Combine(Path.GetDirectoryName(data), "sessions", sessionId, "session.json");
                if (!File.Exists(sessionFile) || !File.Exists(sessionFile + ".sha256") ||
                    File.ReadAllText(sessionFile + ".sha256").Trim() != Files.Hash(sessionFile))
                    return true;
                var completed = Json.Read<SessionRecord>(File.ReadAllText(sessionFile, Encoding.UTF8));
                // The completed session must be bound to this token, order, printer and both
                // hashes, and be in a verified state. Its After state must be operational and
                // contain every Expected key with the same value. For example, Expected {K:0}
                // passes against After.Values {K:0, L:5}, but After.Values {K:1} or one lacking K
                // leaves the claim unresolved.
                if (completed == null || completed.Demo || completed.Id != sessionId ||
                    completed.PaymentTokenId != tokenId || completed.PaymentOrderId != orderId ||
                    completed.Model != order.Model || completed.Serial != order.Serial ||
                    !GrantRules.HashBinding(order.EngineHash, completed.EngineHash) ||
                    !GrantRules.HashBinding(order.DatabaseHash, completed.DatabaseHash) ||
                    ((completed.State != "VERIFIED" && completed.State != "VERIFIED_AFTER_UNCERTAIN") ||
                     completed.After == null || completed.After.Serial != order.Serial ||
                     !Parser.OperationalState(completed.After.State) || completed.Expected == null ||
                     completed.Expected.Count == 0 || completed.After.Values == null ||
                     completed.Expected.Any(x => !completed.After.Values.ContainsKey(x.Key) ||
                                               completed.After.Values[x.Key] != x.Value)))
                    return true;
            } catch { return true; }
        }
        return false;
    }
    PaidGrant ReadAndCheck(string path, SessionRecord record) {
        // The file's size is capped at 65536 bytes before it is read. A missing issuer key is
        // reported as an invalid activation.
        if (!KeyAvailable || new FileInfo(path).Length > 65536) throw new InvalidDataException(I18n.T("InvalidActivation"));
        var signedGrant = Json.Read<SignedGrant>(File.ReadAllText(path, Encoding.UTF8));
        var g = GrantRules.Verify(signedGrant, ReadPublicKey(), DateTime.UtcNow);
        var orderPath = Path.Combine(data, "orders", g.Order.OrderId + ".json");
        // The local order is looked up by the grant's OrderId and passed as null when absent.
        // GrantRules.Match then decides whether the grant fits this installation and session.
        var expected = File.Exists(orderPath) ? Json.Read<OrderRequest>(File.ReadAllText(orderPath, Encoding.UTF8)) : null;
        GrantRules.Match(g, expected, InstallationId, record);
        return g;
    }
    public PaidGrant Import(string path, SessionRecord record) {
        if (Demo) throw new InvalidOperationException(I18n.T("DemoNoPayments"));
        var g = ReadAndCheck(path, record);
        // Even a valid grant is refused while this printer has an unresolved claim, or if its
        // order or token is already reserved.
        if (HasUnresolvedDeviceClaim(record) || IsOrderClaimed(g.Order.OrderId) || IsClaimed(g.TokenId))
            throw new InvalidOperationException(I18n.T("ActivationUsed"));
        // The original signed text is stored under the token ID, so SelectDeviceGrant can verify
        // it again later.
        Files.Atomic(Path.Combine(data, "grants", g.TokenId + ".rmlicense"), File.ReadAllText(path, Encoding.UTF8));
        Active = g;
        return g;
    }
    public void ImportActivation(string path, SessionRecord record) {
        if (Demo) throw new InvalidOperationException(I18n.T("DemoNoPayments"));
        if (!KeyAvailable || new FileInfo(path).Length > 65536) throw new InvalidDataException(I18n.T("InvalidActivation"));
        var signed = Json.Read<SignedGrant>(File.ReadAllText(path, Encoding.UTF8));
        // The payload is decoded without verification only to read its Version and choose a path.
        // Both paths verify the signature afterwards.
        var payload = Convert.FromBase64String(signed.PayloadBase64 ?? "");
        var a = Json.Object(Json.Serializer()
            .DeserializeObject(Encoding.UTF8.GetString(payload)));
        // A missing Version reads as -1, so anything other than 2 goes through the device-grant
        // Import.
        if (Json.Int(a, "Version", -1) != 2) {
            Import(path, record);
            return;
        }
        var c = ComputerLicenseRules.Verify(signed, ReadPublicKey(), DateTime.UtcNow);
        // A computer license is bound to the hash of the computer that made the request.
        if (c.Request.ComputerHash != ComputerLicenseRules.ComputerHash())
            throw new InvalidOperationException("License belongs to another computer / Licenca pripada drugom računaru.");
        if (c.Request.Plan == "ONCE" && IsClaimed(c.TokenId)) throw new InvalidOperationException(I18n.T("ActivationUsed"));
        var grantPath = Path.Combine(data, "computer-grants", c.TokenId + ".rmlicense");
        var incoming = File.ReadAllText(path, Encoding.UTF8);
        // Re-importing identical text is harmless. A different file with the same token ID is
        // rejected rather than replacing the stored one.
        if (File.Exists(grantPath) && File.ReadAllText(grantPath, Encoding.UTF8) != incoming)
            throw new InvalidDataException("Activation ID conflict / Sukob identiteta aktivacije.");
        if (!File.Exists(grantPath)) Files.Atomic(grantPath, incoming);
        ActiveComputer = c;
    }
    public void ImportCode(string code, SessionRecord record) {
        if (Demo) throw new InvalidOperationException(I18n.T("DemoNoPayments"));
        // A unique temp name with CreateNew and FileShare.None keeps this import from colliding
        // with or reusing another file.
        var temp = Path.Combine(Path.GetTempPath(), "RM-Code-" + Guid.NewGuid().ToString("N") + ".rmlicense");
        try {
            var envelope = Json.Write(LicenseCode.Decode(code));
            using(var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var bytes = Encoding.UTF8.GetBytes(envelope);
                stream.Write(bytes, 0, bytes.Length);
            }
            ImportActivation(temp, record);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    ComputerLicense FindComputer(SessionRecord record) {
        // Cleared first, so every early return leaves ActiveComputer null.
        ActiveComputer = null;
        if (Demo || record == null || record.Demo || !KeyAvailable) return null;
        if (HasUnresolvedComputerClaim()) return null;
        var files = Directory.GetFiles(Path.Combine(data, "computer-grants"), "*.rmlicense");
        if (files.Length == 0) return null;
        string hash;
        // If the computer hash cannot be computed, no license applies.
        try { hash = ComputerLicenseRules.ComputerHash(); } catch { return null; }
        ComputerLicense best = null;
        foreach (var file in files) {
            try {
                var c = ComputerLicenseRules.Verify(Json.Read<SignedGrant>(File.ReadAllText(file, Encoding.UTF8)), ReadPublicKey(), DateTime.UtcNow);
                // An exception from Verify or Match skips that file, like any other failure in
                // this loop.
                ComputerLicenseRules.Match(c, hash, record);
                if (c.Request.Plan == "ONCE" && IsClaimed(c.TokenId)) continue;
                // Only a strictly higher rank replaces best, so ties keep the earlier file. For
                // example, the plans MONTHLY then YEARLY give YEARLY, and an already-claimed ONCE
                // is never chosen.
                if (best == null || ComputerRank(c.Request.Plan) > ComputerRank(best.Request.Plan)) best = c;
            } catch { }
        }
        ActiveComputer = best;
        return best;
    }
    /// <summary>
    /// PERPETUAL ranks 4, YEARLY 3 and MONTHLY 2. Any other plan, including ONCE, ranks 1.
    /// </summary>
    static int ComputerRank(string plan) { return plan == "PERPETUAL" ? 4 : plan == "YEARLY" ? 3 : plan == "MONTHLY" ? 2 : 1; }
    /// <summary>
    /// Only claims with a valid plan are considered. Each must point to an existing session whose
    /// sidecar hash matches and whose state is VERIFIED or VERIFIED_AFTER_UNCERTAIN, otherwise it
    /// is unresolved. Read errors also count as unresolved.
    /// </summary>
    bool HasUnresolvedComputerClaim() {
        foreach (var file in Directory.GetFiles(Path.Combine(data, "claims"), "*.json")) {
            try {
                var m = Json.Object(Json.Serializer().DeserializeObject(File.ReadAllText(file, Encoding.UTF8)));
                if (!ComputerLicenseRules.ValidPlan(Json.Text(m, "Plan"))) continue;
                var sid = Json.Text(m, "SessionId");
                if (!Regex.IsMatch(sid ?? "", "^[a-zA-Z0-9-]{1,80}$")) return true;
                var p = Path.Combine(Path.GetDirectoryName(data), "sessions", sid, "session.json");
                if (!File.Exists(p) || !File.Exists(p + ".sha256") || File.ReadAllText(p + ".sha256").Trim() != Files.Hash(p)) return true;
                var record = Json.Read<SessionRecord>(File.ReadAllText(p, Encoding.UTF8));
                if (record.Id != sid || (record.State != "VERIFIED" && record.State != "VERIFIED_AFTER_UNCERTAIN")) return true;
            } catch { return true; }
        }
        return false;
    }
    public PaidGrant Find(SessionRecord record) {
        Active = null; ActiveComputer = null;
        // Any unresolved claim hides every right, so neither Active nor ActiveComputer is set.
        if (Demo || record == null || record.Demo || HasUnresolvedDeviceClaim(record) || HasUnresolvedComputerClaim()) return null;
        FindComputer(record);
        // The device grant is searched even when a computer license was found, so both properties
        // can be set. Only the device grant is returned.
        var match = SelectDeviceGrant(record);
        Active = match;
        return match;
    }
    PaidGrant SelectDeviceGrant(SessionRecord record) {
        foreach (var file in Directory.GetFiles(Path.Combine(data, "grants"), "*.rmlicense")) {
            // The first grant in directory order that verifies and is unreserved wins. Invalid
            // files are skipped.
            try { var g = ReadAndCheck(file, record); if (!IsOrderClaimed(g.Order.OrderId) && !IsClaimed(g.TokenId)) return g; }
            catch {}
        }
        return null;
    }
    /// <summary>
    /// Only the bare &lt;token&gt;.json name is checked. Non-ONCE computer claims add a session
    /// suffix, so they never make a token look claimed.
    /// </summary>
    public bool IsClaimed(string tokenId) { return File.Exists(Path.Combine(data, "claims", tokenId + ".json")); }
    public bool HasActivation(SessionRecord record) { Find(record); return ActiveComputer != null || Active != null; }
    public void Require(SessionRecord record) {
        if (Demo) { if (record == null || !record.Demo) throw new InvalidOperationException(I18n.T("DemoMismatch")); return; }
        Find(record);
        if (Active == null && ActiveComputer == null) throw new InvalidOperationException(I18n.T("PaymentRequired"));
    }
    /// <summary>
    /// An invalid order ID counts as claimed. A quick check for this installation's order claim
    /// file comes first. Then device claims (those without a plan) are scanned for the same
    /// orderId, and read errors count as claimed.
    /// </summary>
    bool IsOrderClaimed(string orderId) {
        if (!GrantRules.Id(orderId)) return true;
        if (File.Exists(Path.Combine(data, "claims", "order-" + InstallationId + "-" + orderId + ".json"))) return true;
        foreach (var file in Directory.GetFiles(Path.Combine(data, "claims"), "*.json")) {
            try {
                var m = Json.Object(Json.Serializer().DeserializeObject(File.ReadAllText(file, Encoding.UTF8)));
                if (m == null) return true;
                if (!string.IsNullOrEmpty(Json.Text(m, "Plan"))) continue;
                if (Json.Text(m, "OrderId") == orderId) return true;
            } catch { return true; }
        }
        return false;
    }
    public void Claim(SessionRecord record) {
        if (Demo) { Require(record); return; }
        // FileShare.None means a concurrent Claim, from this process or another, fails to open the
        // lock instead of reserving the same right. The lock is released when ClaimLocked returns
        // or throws.
        using (new FileStream(Path.Combine(data, "claim-admission.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            ClaimLocked(record);
    }
    void ClaimLocked(SessionRecord record) {
        // Unresolved claims are checked before the right is selected and again after it. A
        // computer license is preferred, and device grants are searched only when none applies.
        if (record == null || record.Demo || HasUnresolvedDeviceClaim(record) || HasUnresolvedComputerClaim()) throw new InvalidOperationException(I18n.T("PaymentRequired"));
        var computer = FindComputer(record);
        var grant = computer == null ? SelectDeviceGrant(record) : null;
        if (computer == null && grant == null) throw new InvalidOperationException(I18n.T("PaymentRequired"));
        if (HasUnresolvedDeviceClaim(record) || HasUnresolvedComputerClaim())
            throw new InvalidOperationException(I18n.T("PaymentRequired"));
        if (computer != null) {
            // The license is re-read from disk and verified again under the lock instead of
            // trusting the object found earlier.
            computer = ComputerLicenseRules.Verify(Json.Read<SignedGrant>(File.ReadAllText(
                Path.Combine(data, "computer-grants", computer.TokenId + ".rmlicense"), Encoding.UTF8)), ReadPublicKey(), DateTime.UtcNow);
            ComputerLicenseRules.Match(computer, ComputerLicenseRules.ComputerHash(), record);
            if (computer.Request.Plan == "ONCE" && IsClaimed(computer.TokenId))
                throw new InvalidOperationException(I18n.T("ActivationUsed"));
            // A ONCE claim is named <token>.json, so a second reservation collides on CreateNew
            // and IsClaimed sees it. Other plans add the session ID, so token T in session S gives
            // T-S.json, one reservation per session.
            var suffix = computer.Request.Plan == "ONCE" ? "" : "-" + record.Id;
            var claimPath = Path.Combine(data, "claims", computer.TokenId + suffix + ".json");
            // Flush(true) forces the reservation to disk before the caller writes to the printer.
            using (var stream = new FileStream(claimPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) {
                writer.Write(Json.Write(new { computer.TokenId, computer.Request.RequestId, SessionId = record.Id, computer.Request.Plan, State = "RESERVED_BEFORE_WRITE", Utc = DateTime.UtcNow.ToString("o") }));
                writer.Flush(); stream.Flush(true);
            }
            // For computer licenses, PaymentOrderId holds the request ID.
            record.PaymentTokenId = computer.TokenId; record.PaymentOrderId = computer.Request.RequestId;
            return;
        }
        // The chosen grant is verified again from its stored file under the lock before it is
        // reserved.
        grant = ReadAndCheck(Path.Combine(data, "grants", grant.TokenId + ".rmlicense"), record);
        if (IsOrderClaimed(grant.Order.OrderId) || IsClaimed(grant.TokenId)) throw new InvalidOperationException(I18n.T("ActivationUsed"));
        var reservation = Json.Write(new {
            TokenId = grant.TokenId, OrderId = grant.Order.OrderId, SessionId = record.Id,
            State = "RESERVED_BEFORE_WRITE", Utc = DateTime.UtcNow.ToString("o")
        });
        // The installation-scoped order file is created first, and CreateNew makes it fail if the
        // order is already reserved. If this step throws, no token claim file is written.
        var installationOrder = Path.Combine(data, "claims", "order-" + InstallationId + "-" + grant.Order.OrderId + ".json");
        using (var orderFile = new FileStream(installationOrder, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var orderWriter = new StreamWriter(orderFile, new UTF8Encoding(false))) {
            orderWriter.Write(reservation); orderWriter.Flush(); orderFile.Flush(true);
        }
        // The token claim is what IsClaimed checks. The order file is what IsOrderClaimed's quick
        // path checks.
        var claimFile = Path.Combine(data, "claims", grant.TokenId + ".json");
        using(var stream = new FileStream(claimFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using(var writer = new StreamWriter(stream, new UTF8Encoding(false))) {
            writer.Write(Json.Write(new { grant.TokenId, grant.Order.OrderId, SessionId = record.Id,
                State = "RESERVED_BEFORE_WRITE", Utc = DateTime.UtcNow.ToString("o") }));
            writer.Flush(); stream.Flush(true);
        }
        record.PaymentTokenId = grant.TokenId; record.PaymentOrderId = grant.Order.OrderId;
    }
    public void Outcome(SessionRecord record) {
        // Only sessions that reserved a right with a valid token ID are logged. Each call appends
        // one JSON line, so repeated calls add repeated lines.
        if (Demo || record == null || !GrantRules.Id(record.PaymentTokenId)) return;
        File.AppendAllText(Path.Combine(data, "outcomes.jsonl"), Json.Write(new { record.PaymentTokenId,
            record.PaymentOrderId, record.Id, record.State, record.WriteAuthorized, Utc = DateTime.UtcNow.ToString("o") }) + Environment.NewLine, Encoding.UTF8);
    }
}
/// <summary>
/// Describes one printer queue. Display joins the queue name and port with a middle dot for lists.
/// </summary>
public sealed class PrintQueueInfo {
    public string Name { get; set; } public string Port { get; set; }
    public string ObjectPath { get; set; } public string Driver { get; set; }
    public string Status { get; set; } public bool WorkOffline { get; set; }
    public string ErrorState { get; set; } public int Jobs { get; set; }
    public string Display { get { return Name + " · " + Port; } }
}
}
