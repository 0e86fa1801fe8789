/*
 * Runs parser and policy checks against fixture text with no USB or network, and defines the data
 * shapes and rules for paid computer activations. In those rules, an RM1 text code is decoded into
 * a SignedGrant, and Verify checks the RSA signature over the payload bytes before it parses or
 * trusts any field. Verify then validates the license's request, price, clock, use count and
 * expiry. Match ties the verified license to this computer's hash and to a non-demo session whose
 * read succeeded. Verify must run before Match, because Match reads license.Request without a null
 * check and relies on CheckRequest having run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using Microsoft.Win32;
namespace IxdaDor
{
/// <summary>
/// Each named check runs in isolation; a failing check adds a FAIL row and a failure entry but does
/// not stop the remaining checks.
/// </summary>
public static class SelfTests{
static void Assert(bool condition){if(!condition)throw new InvalidOperationException("Assertion failed");}
/// <summary>
/// Any exception from the action counts as the expected throw, whatever its type or message.
/// </summary>
static void MustThrow(Action action){bool failed=false;try{action();}catch{failed=true;}Assert(failed);}
public static string Run(){
 var rows=new List<string>();var failures=new List<string>();
 // Exceptions are caught per test so that every row is recorded, and the messages are kept both
 // for the row and for the failure count.
 Action<string,Action> test=(name,action)=>{try{action();rows.Add("PASS | "+name);}catch(Exception e){failures.Add(name+": "+e.Message);rows.Add("FAIL | "+name+" | "+e.Message);}};
 // The catalog, the L5290 profile and the device are built once and shared by every check, so a
 // check must not mutate them.
 var catalog=Fixtures.Catalog();var profile=catalog.Models["L5290"];var device=Fixtures.Device();
 test("exact model normalization",()=>Assert(Parser.NormalizeModel(" EPSON L5290 Series ")=="L5290"));
 test("similar model rejected",()=>Assert(!profile.Matches("L52900 Series")));
 test("known alias matched exactly",()=>Assert(profile.Matches("Epson L5290/L5296/L5298")));
 test("partial alias not guessed",()=>Assert(!profile.Matches("L5296")));
 // The fixture profile must be usable and hold exactly 14 expected byte addresses, the same count
 // the complete-read checks require.
 test("synthetic structured profile",()=>Assert(profile.Usable&&profile.Expected.Count==14));
 test("nonzero service bytes retained",()=>Assert(profile.Expected["0036"]==94&&profile.Expected["00FF"]==94));
 test("USBPRINT selected, IMAGE disabled",()=>{var d=Parser.Devices(Fixtures.DeviceList(),catalog);Assert(d.Count==2&&d[0].Allowed&&!d[1].Allowed);});
 test("unrecognized model rejected",()=>Assert(!Parser.Devices(Fixtures.DeviceList().Replace("MDL \"L5290 Series\"","MDL \"L52900 Series\""),catalog)[0].Allowed));
 test("missing USB path rejected",()=>Assert(!Parser.Devices(Fixtures.DeviceList().Replace("\\\\?\\usbprint#DEMO-L5290#demo-only","missing-path"),catalog)[0].Allowed));
 test("complete read",()=>Assert(Parser.Snapshot(Fixtures.Status(false),device,profile).Values.Count==14));
 test("missing serial blocks",()=>MustThrow(()=>Parser.Snapshot(Fixtures.Status(false).Replace("Serial:","Missing:"),device,profile)));
 test("missing counter blocks",()=>MustThrow(()=>Parser.Snapshot(Fixtures.Status(false).Replace("EEPROM 0x001C","MISSING 0x001C"),device,profile)));
 test("unparsed status blocks",()=>MustThrow(()=>Parser.Snapshot(Fixtures.Status(false)+"could not be parsed",device,profile)));
 test("wrong database match blocks",()=>MustThrow(()=>Parser.Snapshot(Fixtures.Status(false).Replace("Database match: L5290","Database match: L486"),device,profile)));
 // The same address appearing twice in the output makes Values throw rather than silently keep one
 // of the two readings.
 test("duplicate byte blocks",()=>MustThrow(()=>Parser.Values("EEPROM 0x001C = 0x00 (0)\nEEPROM 0x001C = 0x00 (0)\n",false)));
 // Hex 0x5E is 94, so "(0)" after it disagrees and must throw.
 test("hex decimal mismatch blocks",()=>MustThrow(()=>Parser.Values("EEPROM 0x001C = 0x5E (0)\n",false)));
 test("BUSY is not reset-ready",()=>Assert(!Parser.ResetStateAllowed("BUSY")));
 test("unknown state is not ready",()=>Assert(!Parser.ResetStateAllowed("UNKNOWN STATE")));
 test("paper jam is not reset-ready",()=>Assert(!Parser.ResetStateAllowed("ERROR | ERROR: PAPER JAM (0x04)")));
 test("maintenance box error is not waste pad consent",()=>Assert(!Parser.ResetStateAllowed("ERROR | ERROR: NO MAINTENANCE BOX (0x22)")));
 test("waste-pad state allowed",()=>Assert(Parser.ResetStateAllowed("ERROR | ERROR: SERVICE REQUEST (0x10)")));
 test("plan agrees with profile",()=>Parser.ValidatePlan(Fixtures.Plan(),profile));
 test("modified plan blocks",()=>MustThrow(()=>Parser.ValidatePlan(Fixtures.Plan().Replace("<- 0x5E","<- 0x00"),profile)));
 test("missing plan completion blocks",()=>MustThrow(()=>Parser.ValidatePlan(Fixtures.Plan().Replace("[DRY RUN] Nothing was written.",""),profile)));
 test("single read returns complete status and plan",()=>Assert(Parser.ReadPlan(Fixtures.Plan(),device,profile).Values.Count==14));
 test("single read rejects status without plan",()=>MustThrow(()=>Parser.ReadPlan(Fixtures.Status(false),device,profile)));
 // A "(no reply)" entry must make the read fail instead of falling back to a value from an earlier
 // read.
 test("single read rejects no reply without borrowing older values",()=>MustThrow(()=>Parser.ReadPlan(Fixtures.Plan().Replace("EEPROM 0x0037 = 0x5E (94)","EEPROM 0x0037 = (no reply)"),device,profile)));
 test("single read rejects modified plan",()=>MustThrow(()=>Parser.ReadPlan(Fixtures.Plan().Replace("<- 0x5E","<- 0x00"),device,profile)));
 test("single read rejects incomplete dry run",()=>MustThrow(()=>Parser.ReadPlan(Fixtures.Plan().Replace("[DRY RUN] Nothing was written.",""),device,profile)));
 test("single read rejects another model",()=>MustThrow(()=>Parser.ReadPlan(Fixtures.Plan().Replace("Database match: L5290","Database match: L3250"),device,profile)));
 test("single read rejects unknown device error",()=>MustThrow(()=>Parser.ReadPlan(Fixtures.Plan().Replace("ERROR | ERROR: SERVICE REQUEST (0x10)","ERROR | ERROR: UNKNOWN ERROR (0x58)"),device,profile)));
 test("single read rejects missing serial",()=>MustThrow(()=>Parser.ReadPlan(Fixtures.Plan().Replace("Serial:","Missing:"),device,profile)));
 // Only the full, known preflight for the matching serial yields "y\n", and the gate ends both
 // Authorized and Closed.
 test("only known final prompt authorizes",()=>{var g=new PromptGate(device,profile,"DEMO5290ONLY",null);Assert(g.Decide(Fixtures.Preflight(),"")=="y\n"&&g.Authorized&&g.Closed);});
 // Consent is single-use: after the gate has answered the preflight once, a second Decide on the
 // same text returns null.
 test("consent consumed once",()=>{var g=new PromptGate(device,profile,"DEMO5290ONLY",null);g.Decide(Fixtures.Preflight(),"");Assert(g.Decide(Fixtures.Preflight(),"")==null);});
 // The serial given to the gate differs from the one in the preflight, so the gate answers "n\n"
 // and stays unauthorized.
 test("wrong serial in final preflight blocks",()=>{var g=new PromptGate(device,profile,"OTHER-SERIAL",null);Assert(g.Decide(Fixtures.Preflight(),"")=="n\n"&&!g.Authorized);});
 test("incomplete final preflight blocks",()=>{var g=new PromptGate(device,profile,"DEMO5290ONLY",null);Assert(g.Decide(Fixtures.Preflight().Replace("EEPROM 0x001C","MISSING 0x001C"),"")=="n\n"&&!g.Authorized);});
 test("unknown yes/no prompt declined",()=>{var g=new PromptGate(device,profile,"DEMO5290ONLY",null);Assert(g.Decide("Continue anyway? [y/N]: ","")=="n\n");});
 test("warning override declined",()=>{var g=new PromptGate(device,profile,"DEMO5290ONLY",null);Assert(g.Decide(Fixtures.Preflight(),"WARNING: something is wrong")=="n\n"&&!g.Authorized);});
 test("conflict declined",()=>{var g=new PromptGate(device,profile,"DEMO5290ONLY",null);Assert(g.Decide("DATABASE CONFLICT\nTry the reset anyway? [y/N]: ","")=="n\n");});
 test("ink reset denied",()=>{var g=new PromptGate(device,profile,"DEMO5290ONLY",null);Assert(g.Decide("Type 'reset' to zero every color","")=="n\n"&&!g.Authorized);});
 // Choosing menu entry 1 answers "1\n" but does not count as consent to write.
 test("waste-only menu selected without write consent",()=>{var g=new PromptGate(device,profile,"DEMO5290ONLY",null);Assert(g.Decide("[1] Waste ink pad counters (the classic EWR reset)\nSelect [1-2] (Enter = 1): ","")=="1\n"&&!g.Authorized);});
 test("post-reset expected bytes",()=>Assert(Parser.MatchesExpected(Parser.Snapshot(Fixtures.Status(true),device,profile).Values,profile.Expected)));
 // Writing zero to every address is not treated as success; only the profile's expected bytes are,
 // and the fixture includes nonzero values such as 94.
 test("all zero is not assumed correct",()=>{var zero=profile.Expected.ToDictionary(p=>p.Key,p=>0);Assert(!Parser.MatchesExpected(zero,profile.Expected));});
 // An empty expected set returns false, so having nothing to compare can never count as verified.
 test("empty expected set never verifies",()=>Assert(!Parser.MatchesExpected(new Dictionary<string,int>(),new Dictionary<string,int>())));
 test("conflicted model blocked at catalog",()=>Assert(!Catalog.Parse(Fixtures.Database().Replace("\"rkey\":1","\"conflict\":true,\"rkey\":1")).Models["L5290"].Usable));
 test("incomplete reset defaults not fabricated",()=>Assert(!Catalog.Parse(Fixtures.Database().Replace("0,0,0,94,94,94","0,0,0,94,94")).Models["L5290"].Usable));
 // A one-byte write width cannot hold address 256, so the profile must become unusable.
 test("write address width checked",()=>Assert(!Catalog.Parse(Fixtures.Database().Replace("\"wlen\":2","\"wlen\":1").Replace("28,52,53,54,55,255","256,52,53,54,55,255")).Models["L5290"].Usable));
 test("future schema blocked",()=>MustThrow(()=>Catalog.Parse(Fixtures.Database().Replace("schema_version\":4","schema_version\":5"))));
 test("missing inheritance blocked",()=>Assert(!Catalog.Parse(Fixtures.Database().Replace("\"rkey\":1","\"spec\":\"missing\",\"rkey\":1")).Models["L5290"].Usable));
 test("argv quotes spaces",()=>Assert(NativeRunner.Quote("L5290 Series")=="\"L5290 Series\""));
 // Under Windows argument quoting, backslashes directly before the closing quote are doubled: a\
 // becomes "a\\".
 test("argv quotes trailing slash",()=>Assert(NativeRunner.Quote("a\\")=="\"a\\\\\""));
 test("argv rejects control characters",()=>MustThrow(()=>NativeRunner.Quote("a\nb")));
 test("read result is not verified reset",()=>Assert(!Labels.CanVerify("READ_OK")));
 test("awaiting restart can be verified",()=>Assert(Labels.CanVerify("AWAITING_RESTART")));
 // The label keeps the reported 101% as written, while the numeric Percent is capped at 100.0.
 test("reported percentage not capped in label",()=>{var s=Parser.Snapshot(Fixtures.Status(false),device,profile);Assert(s.Usages.Count==1&&s.Usages[0].Usage=="101%"&&s.Usages[0].Percent==100.0);});
 // The totals come from the row count minus the failures; for example, 50 rows with 2 failures
 // report PASS: 48, FAIL: 2.
 var report="RM Printer Service 1.1.0 PILOT — parser/policy self-tests, NO USB and NO NETWORK\r\n"+string.Join("\r\n",rows)+"\r\nTOTAL: "+rows.Count+", PASS: "+(rows.Count-failures.Count)+", FAIL: "+failures.Count+"\r\n";
 // The whole report is thrown as the message, so a caller that catches it still sees every PASS
 // and FAIL row.
 if(failures.Count>0)throw new InvalidOperationException(report);
 return report;
}
}
/// <summary>
/// All prices are whole minor currency units held in int fields.
/// </summary>
public sealed class ShopSettings
{
    public bool PriceOnRequest { get; set; }
    public int ResetPriceMinor { get; set; }
    public int MonthlyPriceMinor { get; set; }
    public int YearlyPriceMinor { get; set; }
    public int PerpetualPriceMinor { get; set; }
    public string Currency { get; set; }
    public string InstructionsSr { get; set; }
    public string InstructionsEn { get; set; }
    /// <summary>
    /// The constructor defaults the currency to RSD and both instruction texts to empty strings, so
    /// a new instance has non-null strings.
    /// </summary>
    public ShopSettings() { Currency = "RSD"; InstructionsSr = ""; InstructionsEn = ""; }
}
/// <summary>
/// An order ties a computer hash, model, serial and operation to an amount and to hashes of the
/// engine and the database.
/// </summary>
public sealed class OrderRequest
{
    public int Version { get; set; }
    public string OrderId { get; set; }
    public string InstallationId { get; set; }
    public string ComputerHash { get; set; }
    public string Model { get; set; }
    public string Serial { get; set; }
    public string Operation { get; set; }
    public bool QuoteRequired { get; set; }
    public int AmountMinor { get; set; }
    public string Currency { get; set; }
    public string CreatedUtc { get; set; }
    public string EngineHash { get; set; }
    public string DatabaseHash { get; set; }
}
/// <summary>
/// A paid grant wraps an order with payment and time fields; all times are kept as strings.
/// </summary>
public sealed class PaidGrant
{
    public bool ManualAuthorization { get; set; }
    public int Version { get; set; } public string TokenId { get; set; }
    public OrderRequest Order { get; set; }
    public int? AgreedAmountMinor { get; set; }
    public string PaymentReference { get; set; } public string PaidUtc { get; set; }
    public string IssuedUtc { get; set; }
    public string ExpiresUtc { get; set; }
    public int Uses { get; set; }
}
/// <summary>
/// The signature covers the decoded payload bytes, not the base64 text.
/// </summary>
public sealed class SignedGrant
{
    public string PayloadBase64 { get; set; } public string SignatureBase64 { get; set; }
}
/// <summary>
/// Codes have the form RM1.&lt;payload&gt;.&lt;signature&gt;, with each part in unpadded URL-safe
/// base64.
/// </summary>
public static class LicenseCode
{
    public static string Encode(SignedGrant signed)
    {
        if(signed==null)throw new InvalidDataException("Missing activation.");
        var code="RM1."+ToUrl(signed.PayloadBase64)+"."+ToUrl(signed.SignatureBase64);
        // Decoding the result right away makes Encode throw on any code that Decode would later
        // reject, such as one whose payload part is over 32000 characters.
        Decode(code);return code;
    }
    static string ToUrl(string value)
    {
        // The value is decoded and re-encoded first, so it must be valid standard base64; null is
        // treated as empty. For example, "+/8=" becomes "-_8".
        return Convert.ToBase64String(Convert.FromBase64String(value??"")).TrimEnd('=').Replace('+','-').Replace('/','_');
    }
    static string FromUrl(string value)
    {
        // Only URL-safe characters are allowed, so '=' padding, '+', '/' and an empty part are all
        // rejected.
        if(!Regex.IsMatch(value,"^[A-Za-z0-9_-]+$"))throw new InvalidDataException("Invalid RM code / Neispravan RM kod.");
        var standard=value.Replace('-','+').Replace('_','/');
        // Padding restores a multiple of four. A length of 6 gets (4-2)%4=2 '=' characters, and a
        // length of 8 gets (4-0)%4=0.
        standard+=new string('=',(4-standard.Length%4)%4);var bytes=Convert.FromBase64String(standard);
        var canonical=Convert.ToBase64String(bytes);
        // The decoded bytes are re-encoded and compared with the input, so any spelling other than
        // the one ToUrl produces for those bytes is rejected. This gives each byte string exactly
        // one accepted code.
        if(ToUrl(canonical)!=value)throw new InvalidDataException("Noncanonical RM code.");return canonical;
    }
    public static SignedGrant Decode(string code)
    {
        // The 50000-character limit applies before whitespace is stripped.
        if(string.IsNullOrWhiteSpace(code)||code.Length>50000)throw new InvalidDataException("Invalid RM code / Neispravan RM kod.");
        // Spaces, tabs and line breaks are removed, so a code pasted across several lines still
        // decodes.
        code=Regex.Replace(code,"[ \t\r\n]","");string[] p=code.Split('.');
        // The part limits of 32000 and 4096 mirror the length limits that Verify applies to the
        // standard base64 it receives.
        if(p.Length!=3||p[0]!="RM1"||p[1].Length>32000||p[2].Length>4096)throw new InvalidDataException("Use the complete RM1 code / Unesite ceo RM1 kod.");
        return new SignedGrant{PayloadBase64=FromUrl(p[1]),SignatureBase64=FromUrl(p[2])};
    }
}
public sealed class ComputerLicenseRequest
{
    public int Version { get; set; }
    public string RequestId { get; set; }
    public string ComputerHash { get; set; }
    public string Operation { get; set; }
    public string Plan { get; set; }
    public string CreatedUtc { get; set; }
    public int QuotedAmountMinor { get; set; }
    public string Currency { get; set; }
}
public sealed class ComputerLicense
{
    public bool ManualAuthorization { get; set; }
    public bool InternalOwnerUse { get; set; }
    public int Version { get; set; } public string TokenId { get; set; }
    public ComputerLicenseRequest Request { get; set; }
    public int? AgreedAmountMinor { get; set; }
    public string ApprovalReference { get; set; } public string IssuedUtc { get; set; }
    public string ExpiresUtc { get; set; } public int Uses { get; set; }
}
public static class ComputerLicenseRules
{
    /// <summary>
    /// Only MONTHLY and PERPETUAL are offered, but ValidPlan still accepts ONCE and YEARLY when
    /// requests and licenses are checked.
    /// </summary>
    public static bool OfferedPlan(string plan)
    {
        return plan=="MONTHLY"||plan=="PERPETUAL";
    }
    public static bool ValidPlan(string plan)
    {
        return plan=="ONCE"||plan=="MONTHLY"||plan=="YEARLY"||plan=="PERPETUAL";
    }
    public static void CheckRequest(ComputerLicenseRequest request)
    {
        // A request must be version 2, carry a 64-character lowercase hex computer hash (the
        // format ComputerHash produces) and ask for WASTE_RESET on a known plan.
        if(request==null||request.Version!=2||!GrantRules.Id(request.RequestId)||
            !Regex.IsMatch(request.ComputerHash??"","^[a-f0-9]{64}$")||
            request.Operation!="WASTE_RESET"||!ValidPlan(request.Plan))
            throw new InvalidDataException("Invalid computer license request / Neispravan zahtev za licencu računara.");
        var created=GrantRules.Utc(request.CreatedUtc);
        // The quote must lie between 0 and 100,000,000 minor units. The currency may be empty;
        // otherwise it must be three uppercase letters.
        if(request.QuotedAmountMinor<0||request.QuotedAmountMinor>100000000||
            (!string.IsNullOrEmpty(request.Currency)&&!Regex.IsMatch(request.Currency,"^[A-Z]{3}$")))
            throw new InvalidDataException("Invalid quoted price / Neispravna cena.");
        // Five minutes of clock skew is tolerated before a request time is treated as being in the
        // future.
        if(created>DateTime.UtcNow.AddMinutes(5))throw new InvalidDataException("Request time is in the future / Vreme zahteva je u budućnosti.");
    }
    /// <summary>
    /// The hash is SHA-256 over a fixed prefix plus the trimmed, uppercased MachineGuid, so GUIDs
    /// that differ only in case or surrounding spaces give the same hash.
    /// </summary>
    public static string ComputerHash()
    {
        using(var key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            var guid=key==null?null:key.GetValue("MachineGuid") as string;
            if(string.IsNullOrWhiteSpace(guid))
                throw new InvalidOperationException("Windows computer identity is unavailable / Identitet računara nije dostupan.");
            using(var sha=SHA256.Create())
            {
                var bytes=sha.ComputeHash(Encoding.UTF8.GetBytes("TorleRel.ComputerLicense.v2|"+guid.Trim().ToUpperInvariant()));
                // BitConverter gives "AB-CD-…"; removing the dashes and lowercasing yields the 64
                // hex characters that CheckRequest expects.
                return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();
            }
        }
    }
    public static ComputerLicense Verify(SignedGrant signed,string publicXml,DateTime nowUtc)
    {
        // Sizes are checked before any base64 decoding or RSA work takes place.
        if(signed==null||(signed.PayloadBase64??"").Length>32000||(signed.SignatureBase64??"").Length>4096)
            throw new InvalidDataException("Invalid activation / Neispravna aktivacija.");
        var payload=Convert.FromBase64String(signed.PayloadBase64??"");var signature=Convert.FromBase64String(signed.SignatureBase64??"");
        using(var rsa=new RSACryptoServiceProvider(new CspParameters(24){}))
        {
            // PersistKeyInCsp is false so that the imported public key is not kept in a key
            // container.
            rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicXml);
            // Keys under 2048 bits are refused, and the signature must verify over the SHA-256 of
            // the raw payload bytes before the JSON is parsed.
            if(rsa.KeySize<2048||!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))
                throw new CryptographicException("Invalid issuer signature / Potpis izdavaoca nije ispravan.");
        }
        var t=Json.Read<ComputerLicense>(Encoding.UTF8.GetString(payload));
        // The approval reference must be non-blank and at most 160 characters.
        if(t==null||t.Version!=2||!GrantRules.Id(t.TokenId)||string.IsNullOrWhiteSpace(t.ApprovalReference)||t.ApprovalReference.Length>160)
            throw new InvalidDataException("Invalid computer activation / Neispravna aktivacija računara.");
        CheckRequest(t.Request);
        // A manually authorized license may not carry a price or the owner-use flag.
        if(t.ManualAuthorization&&(t.AgreedAmountMinor.HasValue||t.InternalOwnerUse))
            throw new InvalidDataException("Manual authorization must not assert a payment.");
        // Owner use is only valid as PERPETUAL with an agreed amount of exactly 0.
        if(t.InternalOwnerUse&&(t.Request.Plan!="PERPETUAL"||t.AgreedAmountMinor!=0))
            throw new InvalidDataException("Invalid internal owner license / Neispravna interna licenca vlasnika.");
        // A null amount passes. Zero passes only with owner use, so 0 without owner use is
        // rejected. Negative amounts and amounts over 100,000,000 always fail.
        if(t.AgreedAmountMinor.HasValue&&((!t.InternalOwnerUse&&t.AgreedAmountMinor.Value<=0)||
            t.AgreedAmountMinor.Value<0||t.AgreedAmountMinor.Value>100000000))
            throw new InvalidDataException("Invalid agreed price / Neispravan dogovoreni iznos.");
        var issued=GrantRules.Utc(t.IssuedUtc);
        // The issue time may be at most five minutes after now and at most five minutes before the
        // request's creation time.
        if(issued>nowUtc.AddMinutes(5)||issued<GrantRules.Utc(t.Request.CreatedUtc).AddMinutes(-5))
            throw new InvalidOperationException("Activation clock mismatch / Vreme aktivacije nije usaglašeno.");
        // A ONCE license must record exactly one use; every other plan must record zero.
        var plan=t.Request.Plan;if(t.Uses!=(plan=="ONCE"?1:0))
            throw new InvalidDataException("Invalid plan use count / Neispravan broj korišćenja.");
        if(plan=="MONTHLY"||plan=="YEARLY")
        {
            // The expiry must equal the issue time plus exactly one month or one year; AddMonths
            // clamps the day, so January 31 plus one month ends on the last day of February. A
            // wrong expiry and a past expiry both report "expired".
            var expected=plan=="MONTHLY"?issued.AddMonths(1):issued.AddYears(1);
            if(GrantRules.Utc(t.ExpiresUtc)!=expected||nowUtc>=expected)
                throw new InvalidOperationException("Activation expired / Aktivacija je istekla.");
        }
        else if(!string.IsNullOrEmpty(t.ExpiresUtc))
            throw new InvalidDataException("Unexpected expiry / Neočekivan rok važenja.");
        return t;
    }
    /// <summary>
    /// Match checks no expiry or signature itself; it only confirms the hash, that the session is
    /// not a demo, that its state is READ_OK and that the state read before the reset permits one.
    /// </summary>
    public static void Match(ComputerLicense license,string computerHash,SessionRecord record)
    {
        if(license==null||license.Request.ComputerHash!=computerHash||record==null||record.Demo||
            record.State!="READ_OK"||record.Before==null||!Parser.ResetStateAllowed(record.Before.State))
            throw new InvalidOperationException("Activation does not match this computer or ready session / Aktivacija ne odgovara računaru ili očitanom uređaju.");
    }
}
}
