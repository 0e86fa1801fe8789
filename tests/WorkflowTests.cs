using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using IxdaDor;
using Xunit;

public class WorkflowTests
{
    [Fact]
    public void DemoWorkflowRunsFromDiscoveryToExport()
    {
        var service = new Service(Support.NewDir(), true, _ => { }, Support.NewDir());
        var devices = service.Discover();
        var device = devices.Single(d => d.Allowed);
        var record = service.Read(device);
        Assert.Equal("READ_OK", record.State);
        Assert.Throws<InvalidOperationException>(() => service.Reset(record, false, record.Serial, null));
        service.Reset(record, true, record.Serial, "job-1");
        Assert.Equal("AWAITING_RESTART", record.State);
        service.Verify(record, true);
        Assert.Equal("VERIFIED", record.State);
        Assert.Equal("VERIFIED", service.History().Single().State);
        Directory.CreateDirectory(Path.Combine(record.Folder, "engine")); File.WriteAllText(Path.Combine(record.Folder, "engine", "database.json"), "{}");
        var zip = Path.Combine(Support.NewDir(), "report.zip");
        service.Export(record, zip);
        using (var archive = ZipFile.OpenRead(zip))
        {
            var names = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("session.json", names);
            Assert.Contains("O-IZVESTAJU.txt", names);
            Assert.DoesNotContain(names, n => n.Split('/').Contains("engine"));
        }
        Assert.Throws<IOException>(() => service.Export(record, zip));
    }

    internal static SessionRecord LiveRecord(Service service)
    {
        var device = Fixtures.Device();
        var record = new SessionRecord { Id = Files.Stamp(), State = "READ_OK", Model = device.Model, Serial = "LIVE-SERIAL", Device = device, EngineHash = new string('a', 64), DatabaseHash = new string('b', 64),
            Before = new Snapshot { Serial = "LIVE-SERIAL", State = "ERROR | ERROR: SERVICE REQUEST (0x10)", AtUtc = DateTime.UtcNow.ToString("o"), Values = new Dictionary<string, int> { { "0018", 94 } } },
            Expected = new Dictionary<string, int> { { "0018", 0 } } };
        record.Folder = Path.Combine(service.DataRoot, "sessions", record.Id); Directory.CreateDirectory(record.Folder);
        return record;
    }

    [Fact]
    public void LiveResetStopsBehindTheLicenceAndWritesNothing()
    {
        var service = new Service(Support.NewDir(), false, _ => { }, Support.NewDir());
        var record = LiveRecord(service);
        var error = Assert.Throws<InvalidOperationException>(() => service.Reset(record, true, record.Serial, null));
        Assert.Equal(I18n.T("PaymentRequired"), error.Message);
        Assert.Equal("READ_OK", record.State);
        Assert.False(record.PhysicalServiceConfirmed);
        Assert.Empty(Directory.GetFiles(record.Folder));
        Assert.Empty(Directory.GetFiles(Path.Combine(service.DataRoot, "commerce", "claims")));
    }

    [Fact]
    public void ActivationImportRefusesMalformedAndUnverifiableCodes()
    {
        var service = new Service(Support.NewDir(), false, _ => { }, Support.NewDir());
        var record = LiveRecord(service);
        Assert.Throws<InvalidDataException>(() => service.Commerce.ImportCode("RM1.not-a-code", record));
        var code = LicenseCode.Encode(new SignedGrant { PayloadBase64 = Convert.ToBase64String(new byte[] { 123, 125 }), SignatureBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }) });
        var error = Assert.Throws<InvalidDataException>(() => service.Commerce.ImportCode(code, record));
        Assert.Equal(I18n.T("InvalidActivation"), error.Message);
        foreach (var stored in new[] { "grants", "computer-grants" }) Assert.Empty(Directory.GetFiles(Path.Combine(service.DataRoot, "commerce", stored)));
        Assert.Throws<InvalidOperationException>(() => new Service(Support.NewDir(), true, _ => { }, Support.NewDir()).Commerce.ImportCode(code, record));
    }

    [Fact]
    public void LicenseCodeRoundTripsAndRejectsNonCanonicalText()
    {
        var signed = new SignedGrant { PayloadBase64 = Convert.ToBase64String(new byte[] { 250, 251, 252, 1 }), SignatureBase64 = Convert.ToBase64String(new byte[] { 9, 8 }) };
        var code = LicenseCode.Encode(signed);
        Assert.StartsWith("RM1.", code);
        var back = LicenseCode.Decode(" " + code.Insert(8, "\r\n") + " ");
        Assert.Equal(signed.PayloadBase64, back.PayloadBase64);
        Assert.Equal(signed.SignatureBase64, back.SignatureBase64);
        var parts = code.Split('.');
        var last = parts[2][parts[2].Length - 1];
        var noncanonical = parts[0] + "." + parts[1] + "." + parts[2].Substring(0, parts[2].Length - 1) + (char)(last + 1);
        Assert.Throws<InvalidDataException>(() => LicenseCode.Decode(noncanonical));
        Assert.Throws<InvalidDataException>(() => LicenseCode.Decode("RM2." + parts[1] + "." + parts[2]));
        Assert.Throws<InvalidDataException>(() => LicenseCode.Decode(parts[0] + "." + parts[1]));
    }

    [Fact]
    public void DemoModelSearchFindsByNameAndAlias()
    {
        var catalog = Fixtures.Catalog();
        Func<string, string[]> search = query => catalog.Models.Values.Where(m => m.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || m.Aliases.Any(a => a.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).Select(m => m.Name + " — " + m.Support).ToArray();
        Assert.Equal(new[] { "L5290 — Profil postoji — nije hardverska potvrda" }, search("l5290"));
        Assert.Equal(new[] { "L5290 — Profil postoji — nije hardverska potvrda" }, search("L5298"));
        Assert.Empty(search("XP-15000"));
    }
}
