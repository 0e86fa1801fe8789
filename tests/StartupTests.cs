using System.IO;
using System.Linq;
using IxdaDor;
using Xunit;

public class StartupTests
{
    static readonly string[] Assets = { "app/translations.json", "app/technical-en.json", "settings/links.json", "settings/shop.json", "docs/LICENSE-EWR-APACHE-2.0.txt", "THIRD-PARTY-NOTICES.txt", "docs/LICENSE-libusb-LGPL-2.1.txt", "docs/LICENSE-libusb-cmake.txt", "docs/LICENSE-nlohmann-MIT.txt", "docs/nlohmann-header-notice.txt", "docs/OPEN-SOURCE-EWR.zip", "docs/PURCHASE-AND-SUPPORT.txt", "docs/CAPABILITIES.txt" };

    [Fact]
    public void FirstRunCopiesEveryAssetAndLoadsBothCatalogs()
    {
        var exeDir = Support.NewDir(); var privateBase = Support.NewDir();
        string warning;
        var root = PortableBootstrap.Prepare(exeDir, privateBase, out warning);
        Assert.Null(warning);
        Assert.StartsWith(privateBase, root);
        foreach (var asset in Assets) Assert.True(File.Exists(Path.Combine(root, asset)), asset);
        I18n.Load(root);
        Assert.NotEqual("PaymentRequired", I18n.T("PaymentRequired"));
        I18n.Language = "en";
        try { Assert.Equal("Read — no write", I18n.M(Labels.State("READ_OK"))); }
        finally { I18n.Language = "sr"; }
        var shop = Json.Read<ShopSettings>(File.ReadAllText(Path.Combine(root, "settings", "shop.json")));
        Assert.Equal(0, shop.ResetPriceMinor);
        Assert.Equal("RSD", shop.Currency);
        Assert.DoesNotContain("OrderEndpoint", File.ReadAllText(Path.Combine(root, "settings", "shop.json")));
        Assert.Equal(root, PortableBootstrap.Prepare(exeDir, privateBase, out warning));
    }

    [Fact]
    public void BuildOutputIsItsOwnRootAndNamesTheProduct()
    {
        var exeDir = System.AppDomain.CurrentDomain.BaseDirectory; var privateBase = Support.NewDir();
        string warning;
        Assert.Equal(exeDir, PortableBootstrap.Prepare(exeDir, privateBase, out warning));
        Assert.Null(warning);
        Assert.False(Directory.Exists(Path.Combine(privateBase, "startup")));
        I18n.Load(exeDir);
        Assert.NotEqual("PaymentRequired", I18n.T("PaymentRequired"));
        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(exeDir, "RM-Reset-Lite.exe"));
        Assert.Equal("RM Reset Lite", info.ProductName);
        Assert.Equal("RM Reset Lite", info.FileDescription);
    }

    [Fact]
    public void InvalidShopIsPreservedAndRunMovesToSafeRuntime()
    {
        var exeDir = Support.NewDir(); var privateBase = Support.NewDir();
        string warning;
        var root = PortableBootstrap.Prepare(exeDir, privateBase, out warning);
        var shop = Path.Combine(root, "settings", "shop.json");
        File.WriteAllText(shop, "{ this is invalid shop JSON");
        var recovered = PortableBootstrap.Prepare(exeDir, privateBase, out warning);
        Assert.NotEqual(root, recovered);
        Assert.Contains("sales are disabled", warning);
        Assert.Equal("{ this is invalid shop JSON", File.ReadAllText(shop));
        var original = Directory.GetFiles(Path.Combine(privateBase, "startup"), "shop-original-*.json").Single();
        Assert.Equal("{ this is invalid shop JSON", File.ReadAllText(original));
        Assert.Equal(0, Json.Read<ShopSettings>(File.ReadAllText(Path.Combine(recovered, "settings", "shop.json"))).ResetPriceMinor);
    }

    [Fact]
    public void EnginePreparationRefusesWithoutThePinnedArchive()
    {
        var data = Support.NewDir();
        var archive = Path.Combine(data, "cache", "EWR-v1.4.1-win.zip");
        Assert.Throws<InvalidDataException>(() => PortableBootstrap.PrepareEngine(archive));
        Assert.False(File.Exists(archive));
        File.WriteAllText(archive, "damaged helper");
        Assert.Throws<InvalidDataException>(() => PortableBootstrap.PrepareEngine(archive));
        Assert.Equal("damaged helper", File.ReadAllText(archive));
    }

    [Fact]
    public void EngineManagerRefusesAnArchiveWithAnotherHash()
    {
        var data = Support.NewDir(); var notes = new System.Collections.Generic.List<string>();
        var engine = new EngineManager(Support.NewDir(), data, notes.Add);
        File.WriteAllText(engine.Archive, "not the pinned archive");
        Assert.Throws<InvalidDataException>(() => engine.Ensure());
        Assert.Empty(notes);
        var wrong = Path.Combine(data, "other.zip"); File.WriteAllText(wrong, "wrong");
        Assert.Throws<InvalidDataException>(() => engine.Import(wrong));
    }
}
