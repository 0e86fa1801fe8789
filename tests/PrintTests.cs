using System;
using System.Drawing;
using IxdaDor;
using Xunit;

public class PrintTests
{
    static int InkedPixels(Action<Graphics> draw)
    {
        using (var bitmap = new Bitmap(827, 1169))
        {
            using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); draw(g); }
            int inked = 0;
            for (int y = 0; y < bitmap.Height; y += 4) for (int x = 0; x < bitmap.Width; x += 4) if (bitmap.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) inked++;
            return inked;
        }
    }

    [Fact]
    public void InfoPageRendersTheReading()
    {
        var service = new Service(Support.NewDir(), true, _ => { }, Support.NewDir());
        var record = service.Read(Fixtures.Device());
        Assert.True(InfoPage.CanCreate(record));
        var data = InfoPage.Create(record, true);
        Assert.False(data.Verified);
        Assert.Equal(record.Serial, data.Serial);
        Assert.True(InkedPixels(g => InfoPage.Draw(g, data, 1, 1)) > 100);
        record.State = "AWAITING_RESTART";
        Assert.False(InfoPage.CanCreate(record));
        Assert.Throws<InvalidOperationException>(() => InfoPage.Create(record, true));
    }

    [Fact]
    public void PaperTestsKeepOneToTenSheetsAndKnownModes()
    {
        Assert.True(InkedPixels(g => PaperTests.DrawPage(g, 2, 3, "TEST_PAGE", false)) > 100);
        Assert.Equal(0, InkedPixels(g => PaperTests.DrawPage(g, 1, 1, "BLANK", true)));
        int count;
        Assert.True(PaperTests.ValidCount("10", out count) && count == 10);
        foreach (var bad in new[] { "0", "11", "-1", "1.5", "x", "" }) Assert.False(PaperTests.ValidCount(bad, out count), bad);
        PaperTests.Validate(1, 10, 10, "NUMBERED");
        Assert.Throws<ArgumentException>(() => PaperTests.Validate(1, 11, 11, "BLANK"));
        Assert.Throws<ArgumentException>(() => PaperTests.Validate(3, 2, 3, "BLANK"));
        Assert.Throws<ArgumentException>(() => PaperTests.Validate(1, 1, 1, "NOZZLE"));
    }
}
