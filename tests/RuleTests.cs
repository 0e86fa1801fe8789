using System;
using System.Collections.Generic;
using System.IO;
using IxdaDor;
using Xunit;

public class RuleTests
{
    [Fact]
    public void CommerceWithoutIssuerKeyRefusesClaimsAndReportsUnverifiedComputerClaims()
    {
        var service = new Service(Support.NewDir(), false, _ => { }, Support.NewDir());
        var record = WorkflowTests.LiveRecord(service);
        Assert.False(service.Commerce.ShopReady);
        Assert.Throws<InvalidOperationException>(() => service.Commerce.Claim(record));
        Assert.Empty(Directory.GetFiles(Path.Combine(service.DataRoot, "commerce", "claims")));
        Assert.Equal("Nedostaje javni ključ izdavaoca / Issuer key missing.", service.Commerce.LicenseSummary());
        service.Save(record);
        var claim = Path.Combine(service.DataRoot, "commerce", "claims", Guid.NewGuid().ToString("N") + "-" + record.Id + ".json");
        File.WriteAllText(claim, Json.Write(new { TokenId = Guid.NewGuid().ToString("N"), RequestId = Guid.NewGuid().ToString("N"), SessionId = record.Id, Plan = "MONTHLY", State = "RESERVED_BEFORE_WRITE" }));
        Assert.StartsWith("Prethodni reset čeka završnu proveru", service.Commerce.LicenseSummary());
        record.State = "VERIFIED"; service.Save(record);
        Assert.Equal("Nedostaje javni ključ izdavaoca / Issuer key missing.", service.Commerce.LicenseSummary());
        Assert.Equal("DEMO", new Service(Support.NewDir(), true, _ => { }, Support.NewDir()).Commerce.LicenseSummary());
        var demo = new Service(Support.NewDir(), true, _ => { }, Support.NewDir());
        Assert.Throws<InvalidOperationException>(() => demo.Commerce.Require(record));
    }

    [Fact]
    public void OrdersAndTimestampsAreChecked()
    {
        Func<OrderRequest> order = () => new OrderRequest { Version = 1, OrderId = Guid.NewGuid().ToString("N"), InstallationId = Guid.NewGuid().ToString("N"), Model = "L5290", Serial = "S1", Operation = "WASTE_RESET",
            QuoteRequired = false, AmountMinor = 1500, Currency = "RSD", CreatedUtc = "2026-12-01T10:00:00Z", EngineHash = new string('a', 64), DatabaseHash = new string('b', 64) };
        GrantRules.CheckOrder(order());
        var broken = new List<Action<OrderRequest>> { o => o.AmountMinor = 0, o => o.QuoteRequired = true, o => o.Currency = "rsd", o => o.EngineHash = new string('A', 64),
            o => o.Serial = "S\n1", o => o.OrderId = "short", o => o.Operation = "INK_RESET", o => o.CreatedUtc = "2026-12-01T10:00:00+01:00", o => o.ComputerHash = "xyz" };
        foreach (var change in broken) { var o = order(); change(o); Assert.Throws<InvalidDataException>(() => GrantRules.CheckOrder(o)); }
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), GrantRules.Utc("2026-12-01T10:00:00Z"));
        Assert.Throws<InvalidDataException>(() => GrantRules.Utc("yesterday"));
    }

    [Fact]
    public void ResetPolicyNeedsAFreshAllowedReadingAndAGrant()
    {
        var r = new SessionRecord { State = "READ_OK", Before = new Snapshot { State = "ERROR | ERROR: SERVICE REQUEST (0x10)", AtUtc = DateTime.UtcNow.ToString("o"), Values = new Dictionary<string, int> { { "0034", 0 }, { "0036", 94 } } },
            Expected = new Dictionary<string, int> { { "0034", 0 }, { "0036", 94 } } };
        Assert.True(LitePolicy.CanReset(r, false, false, true));
        Assert.False(LitePolicy.CanReset(r, false, false, false));
        Assert.False(LitePolicy.CanReset(r, true, false, true));
        Assert.False(LitePolicy.CanReset(r, false, true, true));
        r.Before.State = "ERROR | ERROR: PAPER JAM (0x04)";
        Assert.False(LitePolicy.CanReset(r, false, false, true));
        var now = DateTime.UtcNow;
        Assert.True(LitePolicy.Fresh(r, now));
        r.Before.AtUtc = now.AddMinutes(-11).ToString("o"); Assert.False(LitePolicy.Fresh(r, now));
        r.Before.AtUtc = now.AddMinutes(2).ToString("o"); Assert.False(LitePolicy.Fresh(r, now));
        r.Before.State = "IDLE";
        Assert.True(LitePolicy.AlreadyAtResetValues(r));
        r.Before.Values["0036"] = 0; Assert.False(LitePolicy.AlreadyAtResetValues(r));
        r.Before.Values["0036"] = 94; r.Before.State = "ERROR | ERROR: SERVICE REQUEST (0x10)"; Assert.False(LitePolicy.AlreadyAtResetValues(r));
        r.Before.State = "WAITING"; r.Before.Values.Remove("0036"); Assert.False(LitePolicy.AlreadyAtResetValues(r));
    }

    static PrintQueueInfo Queue(string name, string port) { return new PrintQueueInfo { Name = name, Port = port, Driver = "EPSON L3150", ObjectPath = "Q-" + name + port }; }

    [Fact]
    public void QueueResolutionNeedsOneMatchingUsbPortAndMemoryIsBoundToTheDevice()
    {
        var device = new DeviceInfo { UsbPath = "PATH-A", Model = "L3150", Allowed = true };
        var a = Queue("EPSON L3150", "USB001"); var copy = Queue("EPSON L3150 (Copy 1)", "USB001"); var other = Queue("EPSON L3150", "USB002");
        Func<string, string> paths = port => port == "USB001" ? "path-a" : "PATH-B";
        Assert.Same(a, UsbQueueResolver.Resolve(device, new[] { a, other }, null, paths));
        Assert.Null(UsbQueueResolver.Resolve(device, new[] { a, copy, other }, null, paths));
        Assert.Same(copy, UsbQueueResolver.Resolve(device, new[] { a, copy, other }, Queue("EPSON L3150 (Copy 1)", "USB001"), paths));
        a.WorkOffline = true;
        Assert.Null(UsbQueueResolver.Resolve(device, new[] { a, other }, null, paths));
        Assert.Null(UsbQueueResolver.Resolve(new DeviceInfo(), new[] { other }, null, paths));

        var record = new SessionRecord { Model = "L3150", Serial = "S-A", Device = device };
        var queues = new List<PrintQueueInfo> { Queue("EPSON L3150", "USB001"), Queue("EPSON L3150 (Copy 1)", "USB002") };
        var memory = new QueueChoiceMemory();
        memory.Remember(record, queues[1]);
        Assert.Same(queues[1], memory.Find(record, queues));
        Assert.Null(memory.Find(new SessionRecord { Model = "L3150", Serial = "S-B", Device = device }, queues));
        queues.Add(Queue("EPSON L3150 (Copy 1)", "USB002"));
        Assert.Null(memory.Find(record, queues));
        queues.RemoveAt(2); queues[1].Port = "USB009";
        Assert.Null(memory.Find(record, queues));
    }

    [Fact]
    public void NativeRunnerRefusesUnsafeInvocationsBeforeStartingAProcess()
    {
        var log = Path.Combine(Support.NewDir(), "log.txt");
        var gate = new PromptGate(Fixtures.Device(), Fixtures.Catalog().Models["L5290"], "DEMO5290ONLY", null);
        Assert.Throws<InvalidOperationException>(() => NativeRunner.Run("/nonexistent/ewr", new[] { "--list" }, log, null, _ => { }));
        Assert.Throws<InvalidOperationException>(() => NativeRunner.Run("/nonexistent/ewr", new[] { "--model", "L5290", "--no-update" }, log, null, _ => { }));
        Assert.Throws<InvalidOperationException>(() => NativeRunner.Run("/nonexistent/ewr", new[] { "--status", "--no-update" }, log, gate, _ => { }));
        foreach (var mode in new[] { "--dump", "--usb-soft-reset", "--yes", "--force" })
            Assert.Throws<InvalidOperationException>(() => NativeRunner.Run("/nonexistent/ewr", new[] { "--model", "L5290", mode, "--no-update" }, log, gate, _ => { }));
        Assert.False(File.Exists(log));
    }
}
