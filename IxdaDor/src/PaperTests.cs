/*
 * Prints a bounded run of A4 paper-test sheets to a Windows print queue and keeps a record of each
 * submission on disk. Send checks the sheet range and mode, then re-reads the queue through WMI to
 * confirm it is unchanged, online, tied to the chosen USB device path and free of pending jobs. It
 * then sets up a PrintDocument whose page handler draws consecutive sheets. Before the print call
 * it writes a target record. SubmitOnce writes an attempt file that must not already exist, runs
 * the print call and atomically writes the outcome, turning an exception into an OUTCOME_UNCERTAIN
 * result.
 */
namespace IxdaDor {
  using System; using System.Drawing; using System.Drawing.Printing; using System.IO; using System.Linq; using System.Management; using System.Text;
  using Microsoft.Win32;
  public static class PaperTests {
    /// <summary>
    /// The text counts only if it parses and lies in 1..10, so "0", "11" or "abc" all return false.
    /// </summary>
    public static bool ValidCount(string text, out int count) { return int.TryParse(text, out count) && count >= 1 && count <= 10; }
    public static void Validate(int first, int count, int total, string mode) {
      // Sheets first..first+count-1 must fit inside 1..total, with total at most 10; for example
      // first 3, count 4, total 6 ends at sheet 6 and passes, but count 5 would end at sheet 7 and
      // throw.
      if (total < 1 || total > 10 || first < 1 || count < 1 || first + count - 1 > total) throw new ArgumentException("Broj listova mora biti 1–10 / Sheet count must be 1–10.");
      if (mode != "BLANK" && mode != "NUMBERED" && mode != "TEST_PAGE" && mode != "INFO_PAGE") throw new ArgumentException("Unknown test pattern.");
    }
    public static bool QueueMatches(PrintQueueInfo expected, PrintQueueInfo actual) {
      // Beyond the identity check, the queue must be online, must not report status "7", and must
      // have a real port rather than an empty one, FILE: or PORTPROMPT:.
      return QueueChoiceMemory.Same(expected, actual) && !actual.WorkOffline && actual.Status != "7" && !string.IsNullOrWhiteSpace(actual.Port) && actual.Port != "FILE:" && actual.Port != "PORTPROMPT:";
    }
    static void CheckQueue(PrintQueueInfo queue, string usbPath) {
      if (queue == null || string.IsNullOrWhiteSpace(queue.ObjectPath)) throw new InvalidOperationException("Select a Windows printer.");
      using (var q = new ManagementObject(queue.ObjectPath)) {
        // Get refreshes the WMI object, so the comparison uses current queue values rather than
        // the ones captured when the queue was chosen.
        q.Get(); var current = new PrintQueueInfo { Name = Convert.ToString(q["Name"]), Port = Convert.ToString(q["PortName"]), Driver = Convert.ToString(q["DriverName"]), ObjectPath = q.Path.Path, WorkOffline = Convert.ToBoolean(q["WorkOffline"]), Status = Convert.ToString(q["PrinterStatus"]) };
        if (!QueueMatches(queue, current)) throw new InvalidOperationException("Red je promenjen ili van mreže / Queue changed or offline.");
      }
      if (!string.IsNullOrEmpty(usbPath)) {
        string dev = null;
        // Only USBn ports have a device path under the USB Monitor key; for any other port dev
        // stays null and a non-empty usbPath fails the comparison.
        if (System.Text.RegularExpressions.Regex.IsMatch(queue.Port ?? "", "^USB[0-9]+$"))
          using (var k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\USB Monitor\\Ports\\" + queue.Port))
          if (k != null) dev = Convert.ToString(k.GetValue("Device Path"));
        if (!string.Equals(dev, usbPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Windows red ne pripada izabranom USB uređaju / Queue does not match the selected USB printer.");
      }
      // WMI print job names begin with the printer name and a comma, so this prefix finds any job
      // on this queue and aborts; the query is bounded at 20 seconds.
      using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob")) { s.Options.Timeout = TimeSpan.FromSeconds(20); using (var jobs = s.Get()) foreach (ManagementObject j in jobs) using (j) if (System.Convert.ToString(j["Name"]).StartsWith(queue.Name + ",", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Red nije prazan. Proverite prethodni posao / Queue is not empty. Check the previous job."); }
    }
    public static void DrawPage(Graphics g, int sheet, int total, string mode, bool english) {
      // Validating with a count of 1 checks that this one sheet lies within 1..total; BLANK draws
      // nothing, so the page comes out empty.
      Validate(sheet,1,total,mode); if(mode=="BLANK") return;
      using (var t=new Font("Arial",18,FontStyle.Bold)) using (var s=new Font("Arial",10)) using (var pen=new Pen(Color.Black,1)) {
        g.DrawString("GARMEREL — "+(english?"Sheet ":"List ")+sheet+" / "+total,t,Brushes.Black,50,55); g.DrawString(mode=="NUMBERED"?(english?"Paper passage test — numbered sheet":"Test prolaska papira — numerisani list"):(english?"GARMEREL test page — not a nozzle check":"GARMEREL probna strana — nije test dizni"),s,Brushes.Black,50,90);
        // NUMBERED sheets stop after the two header lines.
        if(mode=="NUMBERED") return; g.DrawString((english?"Check text, lines, bands and full sheet ejection.":"Proverite tekst, linije, trake boja i izlazak celog lista."),s,Brushes.Black,50,120);
        // Nine lines at 12-unit spacing run from y 160 to y 256.
        for(int i=0;i<9;i++) g.DrawLine(pen,50,160+i*12,700,160+i*12);
        Brush[] b={Brushes.Black,Brushes.Cyan,Brushes.Magenta,Brushes.Yellow}; string[] n={"BLACK","CYAN","MAGENTA","YELLOW"};
        // Swatches are 140 wide on a 160 pitch, so they start at x 50, 210, 370 and 530, each
        // labelled below.
        for(int i=0;i<4;i++){g.FillRectangle(b[i],50+i*160,300,140,70);g.DrawString(n[i],s,Brushes.Black,50+i*160,380);}
        g.DrawRectangle(pen,50,430,620,180); g.DrawLine(pen,50,430,670,610); g.DrawLine(pen,50,610,670,430);
        g.DrawString(english?"Driver-rendered pattern; it does not isolate individual nozzles.":"Uzorak kroz drajver; ne proverava pojedinačne dizne.",s,Brushes.Black,50,640);
      }
    }
    public static PaperSubmission SubmitOnce(string folder,int first,int count,int total,string mode,Func<PaperSubmission> submit) {
      Validate(first,count,total,mode);
      string attempt=Path.Combine(folder,"attempt-"+first+".json"), outcome=Path.Combine(folder,"submission-"+first+".json");
      // CreateNew throws if an attempt file for this first sheet already exists, so a run starting
      // at the same sheet in the same folder is refused before submit runs; Flush(true) puts the
      // record on disk first.
      using (var f=new FileStream(attempt,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { var b=Encoding.UTF8.GetBytes(Json.Write(new{first,count,total,mode,utc=DateTime.UtcNow.ToString("o")}));f.Write(b,0,b.Length);f.Flush(true); }
      // A failing submit is recorded rather than rethrown, keeping the full exception text.
      PaperSubmission res; try{res=submit();}catch(Exception ex){res=new PaperSubmission{State="OUTCOME_UNCERTAIN",Detail=ex.ToString(),FirstSheet=first,Requested=count};}
      Files.Atomic(outcome,Json.Write(res)); return res;
    }
    public static PaperSubmission Send(string folder,PrintQueueInfo queue,string usbPath,int first,int count,int total,string mode,bool english)
    { return Send(folder,queue,usbPath,first,count,total,mode,english,null); }
    public static PaperSubmission Send(string folder,PrintQueueInfo queue,string usbPath,int first,int count,int total,string mode,bool english,Action<Graphics,int,int> draw) {
      Validate(first,count,total,mode);
      // INFO_PAGE has no built-in drawing, so it needs a renderer and an exact USB target.
      if(mode=="INFO_PAGE" && (draw==null || string.IsNullOrWhiteSpace(usbPath))) throw new InvalidOperationException("An info page requires a renderer and an exact USB target.");
      using (var device=new DeviceLease()) {
      CheckQueue(queue,usbPath);
      using(var doc=new PrintDocument())
      {
        // IsValid is false when the name does not resolve to an installed printer.
        doc.PrinterSettings.PrinterName=queue.Name; if(!doc.PrinterSettings.IsValid) throw new InvalidOperationException("Printer driver is not available.");
        var size=doc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p=>p.Kind==PaperKind.A4);
        if(size==null) throw new InvalidOperationException("Drajver ne nudi A4 / The driver does not offer A4.");
        // One copy, no file output and simplex keep one printed page per requested sheet.
        doc.PrinterSettings.Copies=1; doc.PrinterSettings.PrintToFile=false;
        if(doc.PrinterSettings.CanDuplex) doc.PrinterSettings.Duplex=Duplex.Simplex;

        doc.DefaultPageSettings.PaperSize=size; doc.DefaultPageSettings.Landscape=false;
        // Colour is requested only for the patterns with colour bands, and only if the printer
        // supports it.
        doc.DefaultPageSettings.Color=((mode=="TEST_PAGE"||mode=="INFO_PAGE")&&doc.PrinterSettings.SupportsColor);
        doc.PrintController=new StandardPrintController(); doc.OriginAtMargins=false; doc.DocumentName="GARMEREL-PAPER-"+Path.GetFileName(folder)+"-"+first;
        // Display units on a printer are hundredths of an inch. The counter numbers sheets from
        // first; for example first 3 and count 2 draws sheets 3 and 4, then HasMorePages turns
        // false.
        int rendered=0; doc.PrintPage+=(s,e)=>{e.Graphics.PageUnit=GraphicsUnit.Display;if(draw!=null)draw(e.Graphics,first+rendered,total);else DrawPage(e.Graphics,first+rendered,total,mode,english);rendered++;e.HasMorePages=rendered<count;};
        // Record the host-side request immediately before the printer call.
        Files.Atomic(Path.Combine(folder,"target-"+first+".json"),Json.Write(new{queue,usbPath,document=doc.DocumentName,mode,copies=1,requested=count,paper="A4",duplex="Simplex"}));
        // Rendered is read after Print returns, so it reports the pages the handler drew.
        // DRIVER_ACCEPTED means only that the call did not throw.
        return SubmitOnce(folder,first,count,total,mode,()=>{doc.Print();return new PaperSubmission{State="DRIVER_ACCEPTED",Document=doc.DocumentName,FirstSheet=first,Requested=count,Rendered=rendered,Detail="Physical output requires operator confirmation. No automatic retry."};});
      }
      }
    }
  }
}
