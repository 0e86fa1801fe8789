using System;
using System.Drawing;
using System.IO;
using System.Linq;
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

    [Fact]
    public void PrinterDoctorDescribesTheQueueInEitherLanguage()
    {
        var offline = new PrintQueueInfo { Name = "EPSON L3150 Series", Driver = "EPSON L3150 Series", Port = "USB001", Status = "7", ErrorState = "9" };
        var english = PrintServices.Diagnostic(offline, true);
        foreach (var part in new[] { "Queue: EPSON L3150 Series", "Driver: EPSON L3150 Series", "Port: USB001", "Windows status: Offline (7)", "DetectedErrorState: 9", "Check power", "Epson maintenance" }) Assert.Contains(part, english);
        var other = new PrintQueueInfo { Name = "Office", Driver = "HP Universal", Port = "IP_10", Status = "3" };
        var serbian = PrintServices.Diagnostic(other, false);
        foreach (var part in new[] { "Red: Office", "Drajver: HP Universal", "Port: IP_10", "Windows stanje: Mirovanje (3)", "alat ovog proizvođača" }) Assert.Contains(part, serbian);
        Assert.DoesNotContain("Proverite napajanje", serbian);
        Assert.Throws<ArgumentNullException>(() => PrintServices.Diagnostic(null, true));
    }

    [Fact]
    public void PaperTestSheetsAreSubmittedOnceAndAFailureIsUncertain()
    {
        var folder = Support.NewDir(); int calls = 0;
        var first = PaperTests.SubmitOnce(folder, 1, 2, 3, "NUMBERED", () => { calls++; throw new InvalidOperationException("spooler gone"); });
        Assert.Equal("OUTCOME_UNCERTAIN", first.State);
        Assert.True(File.Exists(Path.Combine(folder, "submission-1.json")));
        Assert.Throws<IOException>(() => PaperTests.SubmitOnce(folder, 1, 2, 3, "NUMBERED", () => { calls++; return new PaperSubmission { State = "DRIVER_ACCEPTED" }; }));
        Assert.Equal(1, calls);
        Assert.Equal("DRIVER_ACCEPTED", PaperTests.SubmitOnce(folder, 3, 1, 3, "NUMBERED", () => new PaperSubmission { State = "DRIVER_ACCEPTED" }).State);
    }

    [Fact]
    public void DirectNozzleCheckNeedsConfirmationAndTheEngineAndIsSubmittedOnce()
    {
        var service = new Service(Support.NewDir(), false, _ => { }, Support.NewDir());
        var record = WorkflowTests.LiveRecord(service);
        record.Device = new DeviceInfo { Allowed = true, Index = 1, Model = "L3150", RawModel = "L3150 Series", ClassName = "USBPRINT mi_01", UsbPath = @"\\?\usb#vid_04b8&pid_1143&mi_01#7&1" };
        var queue = new PrintQueueInfo { Name = "EPSON L3150 Series", Driver = "EPSON L3150 Series", Port = "USB001" };
        var checks = Path.Combine(service.DataRoot, "nozzle-checks");
        Assert.Throws<InvalidOperationException>(() => DirectNozzle.Send(service, record, queue, false, _ => { }));
        Assert.False(Directory.Exists(checks));
        File.WriteAllText(service.Engine.Archive, "not the pinned engine");
        Assert.Throws<InvalidDataException>(() => DirectNozzle.Send(service, record, queue, true, _ => { }));
        var folder = Directory.GetDirectories(checks).Single();
        Assert.True(File.Exists(Path.Combine(folder, "error.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "attempt.json")));
        int calls = 0; Func<NozzleSubmission> submit = () => { calls++; return new NozzleSubmission { Accepted = true }; };
        Assert.True(DirectNozzle.SubmitOnce(folder, record.Serial, queue, submit).Accepted);
        Assert.Throws<IOException>(() => DirectNozzle.SubmitOnce(folder, record.Serial, queue, submit));
        Assert.Equal(1, calls);
    }
}
