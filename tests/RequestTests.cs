using System;
using System.IO;
using IxdaDor;
using Xunit;

public class RequestTests
{
    [Fact]
    public void ComputerLicenceRequestRoundTripsThroughTheMessage()
    {
        var service = new Service(Support.NewDir(), false, _ => { }, Support.NewDir());
        var cache = Path.Combine(service.DataRoot, "request-share");
        foreach (var plan in new[] { "MONTHLY", "PERPETUAL" })
        {
            var json = RequestExchange.Prepare(service.Commerce, null, plan, cache);
            var request = Json.Read<ComputerLicenseRequest>(json);
            Assert.Equal(plan, request.Plan);
            Assert.Equal(ComputerLicenseRules.ComputerHash(), request.ComputerHash);
            Assert.Equal(json, RequestExchange.Parse(RequestExchange.Message(json, true)));
            Assert.Equal(json, RequestExchange.Prepare(service.Commerce, null, plan, cache));
        }
        var message = RequestExchange.Message(RequestExchange.Prepare(service.Commerce, null, "MONTHLY", cache), false);
        Assert.Throws<InvalidDataException>(() => RequestExchange.Parse(message.Replace(message.Substring(message.Length / 2, 4), "AAAA")));
    }

    [Fact]
    public void SingleRequestAndDemoRequestsAreRefused()
    {
        var service = new Service(Support.NewDir(), false, _ => { }, Support.NewDir());
        var record = WorkflowTests.LiveRecord(service);
        Assert.False(service.Commerce.ShopReady);
        var error = Assert.Throws<InvalidOperationException>(() => RequestExchange.Prepare(service.Commerce, record, "SINGLE", Support.NewDir()));
        Assert.Equal(I18n.T("OrderNotReady"), error.Message);
        Assert.Throws<InvalidDataException>(() => RequestExchange.Prepare(service.Commerce, record, "LIFETIME", Support.NewDir()));
        var demo = new Service(Support.NewDir(), true, _ => { }, Support.NewDir());
        Assert.Throws<InvalidOperationException>(() => RequestExchange.Prepare(demo.Commerce, null, "MONTHLY", Support.NewDir()));
    }

    static string ShopWith(string endpoint)
    {
        var root = Support.NewDir(); Directory.CreateDirectory(Path.Combine(root, "settings"));
        File.WriteAllText(Path.Combine(root, "settings", "shop.json"), endpoint == null ? "{\"Currency\":\"RSD\"}" : "{\"Currency\":\"RSD\",\"OrderEndpoint\":\"" + endpoint + "\"}");
        return root;
    }

    [Fact]
    public void OrderBridgeChecksEmailAndEndpoint()
    {
        OrderBridgeClient.CheckEmail("customer@example.com");
        foreach (var bad in new[] { "", "no-at-sign", "bad\r\nBcc:other@example.com", "a@b", new string('a', 250) + "@example.com" })
            Assert.Throws<InvalidDataException>(() => OrderBridgeClient.CheckEmail(bad));
        Assert.True(new OrderBridgeClient(ShopWith("https://orders.example/v1/rm-reset-clean/desktop-orders"), Support.NewDir()).HasConfiguredEndpoint);
        Assert.True(new OrderBridgeClient(ShopWith("http://127.0.0.1:8080/v1/rm-reset-clean/desktop-orders"), Support.NewDir()).HasConfiguredEndpoint);
        Assert.False(new OrderBridgeClient(ShopWith(null), Support.NewDir()).HasConfiguredEndpoint);
        foreach (var bad in new[] { "http://orders.example/v1/rm-reset-clean/desktop-orders", "https://orders.example/v1/other", "https://user@orders.example/v1/rm-reset-clean/desktop-orders", "https://orders.example/v1/rm-reset-clean/desktop-orders?x=1" })
            Assert.Throws<InvalidDataException>(() => new OrderBridgeClient(ShopWith(bad), Support.NewDir()).HasConfiguredEndpoint);
    }

    [Fact]
    public void OrderWithoutEndpointIsSavedButNotPersisted()
    {
        var data = Support.NewDir();
        var bridge = new OrderBridgeClient(ShopWith(null), data);
        var order = new OrderRequest { Version = 1, OrderId = Guid.NewGuid().ToString("N"), InstallationId = Guid.NewGuid().ToString("N"), Model = "L5290", Serial = "LIVE-SERIAL", Operation = "WASTE_RESET",
            QuoteRequired = true, AmountMinor = 0, Currency = "RSD", CreatedUtc = DateTime.UtcNow.ToString("o"), EngineHash = new string('a', 64), DatabaseHash = new string('b', 64) };
        var path = bridge.InternalOrderPath(order.OrderId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, Json.Write(order));
        var result = bridge.Submit(order, path, "customer@example.com");
        Assert.False(result.Persisted);
        Assert.True(File.Exists(Path.Combine(data, "commerce", "order-bridge", order.OrderId + ".json")));
        Assert.Throws<InvalidDataException>(() => bridge.Submit(order, path, "other@example.com"));
        var session = new SessionRecord { Model = "L5290", Serial = "LIVE-SERIAL", EngineHash = order.EngineHash, DatabaseHash = order.DatabaseHash };
        Assert.Equal(order.OrderId, bridge.FindExisting(session, order.InstallationId).OrderId);
        order.Serial = "CHANGED";
        Assert.Throws<InvalidDataException>(() => bridge.Submit(order, path, "customer@example.com"));
    }
}
